using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.Brave;

/// <summary>
/// Registers the URL retrievers, one for each range of browser versions, and the status provider.
/// </summary>
public class BravePluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<IDocumentRetreiver, Brave89UrlRetreiver>();
        services.AddSingleton<IDocumentRetreiver, Brave92UrlRetreiver>();
        services.AddSingleton<IDocumentRetreiver, Brave116UrlRetreiver>();
        services.AddSingleton<IApplicationStatusProvider, Brave70ApplicationStatusProvider>();
    }
}
