/*
 * Registers the plugin's services with the container. The importer, loader and fetcher are
 * singletons shared for the plugin's lifetime.
 */
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext) : IServiceConfigurator
{
    private readonly PluginContext pluginContext = pluginContext;

    public void ConfigureServices(IServiceCollection services)
    {
        // The service is built here rather than by the container because it needs the plugin's
        // content directory.
        services.AddSingleton(new GoogleCalendarService(pluginContext.ContentDir));
        services.AddSingleton<GoogleCalendarImporter>();
        services.AddSingleton<GoogleCalendarDayViewLoader>();
        services.AddSingleton<GoogleCalendarActivityFetcher>();
        // Transient, so each add-timeline dialog gets a fresh wizard page.
        services.AddTransient<AddGoogleCalendarTimelineViewModel>();
    }
}
