/*
 * Registers FileExplorerRetriever in the dependency-injection container as the implementation
 * served for IDocumentRetreiver.
 */
using ManicTime;
using Microsoft.Extensions.DependencyInjection;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.FileExplorer
{
    public class FileExplorerPluginServiceConfigurator: IServiceConfigurator
    {

        public void ConfigureServices(IServiceCollection services)
        {
            // As a singleton, one FileExplorerRetriever instance is created and then reused for
            // every IDocumentRetreiver request from this container.
            services.AddSingleton<IDocumentRetreiver, FileExplorerRetriever>();
        }
    }
}
