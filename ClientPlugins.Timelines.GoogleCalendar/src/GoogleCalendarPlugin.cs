/*
 * Registers the Google Calendar timeline with the host when the plugin is constructed. The
 * timeline type and its factories go into the timeline registry. The day view loader, source type,
 * activity fetcher and add-timeline wizard factory go into the source registry, each keyed by the
 * same name string.
 */
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.GoogleCalendar;

[Plugin]
public class GoogleCalendarPlugin
{
    /// <summary>
    /// These two names are the lookup keys for every registration below, and they carry the same
    /// value.
    /// </summary>
    public const string SourceTypeName = "ManicTime/GoogleCalendar";
    public const string TimelineTypeName = "ManicTime/GoogleCalendar";

    private const string PluginNameResourceKey = "ManicTime.Plugin.GoogleCalendar.Name";

    /// <summary>
    /// Registers the timeline type, its factories, and the source type with its loader, fetcher and
    /// wizard.
    /// </summary>
    public GoogleCalendarPlugin(
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        PluginContext pluginContext,
        GoogleCalendarDayViewLoader loader,
        Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel,
        GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
    {
        // The display name is looked up through the translator each time the delegate runs.
        // Several timelines of this type may exist at once.
        var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName,
                () => translator.GetTranslation(PluginNameResourceKey))
            .WithAllowMultipleInstances();

        timelineTypeRegistry.RegisterTimeline(timelineType);
        // Each new timeline takes its display name from the timeline type's default display name.
        timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName,
            () => new GoogleCalendarTimeline(timelineType, SourceTypeName, TimelineTypeName, t => t.TimelineType.GetDefaultDisplayName()));
        // Entities for this source are created as SingleGroupActivity instances.
        timelineTypeRegistry.RegisterTimelineEntityFactory(SourceTypeName, () => new SingleGroupActivity());

        sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
        sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(PluginNameResourceKey),
                SourceTypeCategory.Online)
            .WithHelpTopic(WebTopics.HelpAddGoogleTimeline));
        sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, googleCalendarActivityFetcher);
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddGoogleCalendarTimelineViewModel);
    }
}
