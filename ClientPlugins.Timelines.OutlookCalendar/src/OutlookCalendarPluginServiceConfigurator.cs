/*
 * Registers the plugin's services: one shared loader and one shared fetcher, and a new wizard view
 * model each time one is requested.
 */
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            // Singleton, so the loader handed to the source registry is the one reused.
            services.AddSingleton<OutlookCalendarDayViewLoader>();
            services.AddSingleton<OutlookCalendarActivityFetcher>();
            // Transient, so each add-timeline dialog gets a fresh wizard page.
            services.AddTransient<AddOutlookCalendarSourceTimelineViewModel>();
        }
    }
}
