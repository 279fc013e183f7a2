/*
 * Registers the plugin's services in the dependency injection container. The loader, fetcher and
 * Office 365 authentication, data access, calendar and credentials services are singletons, so one
 * instance is shared by every consumer, while the add-timeline view model is transient and built
 * fresh on each resolution.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using ManicTime;
using ManicTime.Office365Calendar;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<ExchangeCalendarDayViewLoader>();
        services.AddSingleton<ExchangeCalendarActivityFetcher>();

        services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();
        
        services.AddSingleton<Office365Authentication>();
        services.AddSingleton<DataAccessApi>();
        services.AddSingleton<Office365CalendarService>();
        services.AddSingleton<Office365Credentials>();
    }
}
