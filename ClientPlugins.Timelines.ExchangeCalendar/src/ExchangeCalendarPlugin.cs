/*
 * Registers the Exchange calendar timeline with the host when the plugin is constructed, all keyed
 * by SourceTypeName. It adds the timeline type and its factories, the day view loader, the source
 * type shown in the editor, the activity fetcher and the factory for the add-timeline view model.
 * Display texts are passed as delegates, so translation happens each time they are read rather
 * than once at registration.
 */
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Client.Views;
using static ClientPlugins.Timelines.ExchangeCalendar.ExchangeCalendarConstants;

namespace ClientPlugins.Timelines.ExchangeCalendar;

[Plugin]
public class ExchangeCalendarPlugin
{
    private const string Name = "ManicTime.Plugin.ExchangeCalendar.Name";

    public ExchangeCalendarPlugin(
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry, 
        ISourceTypeRegistry sourceTypeRegistry,
        PluginContext pluginContext,
        ExchangeCalendarDayViewLoader loader, 
        Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel, 
        ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
    {
        TimelineType timelineType;
        // WithAllowMultipleInstances lets more than one timeline of this type be added.
        timelineType = new TimelineType(pluginContext.Spec, SourceTypeName,
                () => translator.GetTranslation(Strings.ManicTimePluginExchangeCalendarName))
            .WithAllowMultipleInstances();

        timelineTypeRegistry.RegisterTimeline(timelineType);
        // The factory captures timelineType, so every new timeline shares the registered type; its
        // display name comes from that type's default display name.
        timelineTypeRegistry.RegisterTimelineFactory(SourceTypeName,
            () => new ExchangeCalendarTimeline(timelineType, SourceTypeName, ExchangeCalendarLoaderPluginConstants.TimelineTypeName, t => t.TimelineType.GetDefaultDisplayName()));
        
        // Each entity created for this timeline type is a SingleGroupActivity.
        timelineTypeRegistry.RegisterTimelineEntityFactory(SourceTypeName, () => new SingleGroupActivity());

        sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
        // The source type is listed under the Online category, with its help topic, icon and a
        // translated description.
        sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(Strings.SourceNameEditor),
                SourceTypeCategory.Online)
            .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
            .WithIcon32Path("Image://ClientPlugins.Timelines.ExchangeCalendar:/Image/Resources/ExchangeCalendarIcon.png")
            .WithGetDescription(() => translator.GetTranslation(Strings.ExchangeCalendarCollectionDescription)));
        sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, exchangeCalendarActivityFetcher);
        // The view model factory is called each time a timeline of this source type is being
        // added.
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddExchangeCalendarSourceTimelineViewModel);
    }
}
