/*
 * Plugs an Outlook calendar timeline into the host by registering, in the constructor, a timeline
 * type and a matching source type. The loader, fetcher and wizard view model it receives are
 * registered in OutlookCalendarPluginServiceConfigurator. Both types get their display name from
 * the same translation key. The timeline type is built first because the timeline factory captures
 * that instance.
 */
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    [Plugin]
    public class OutlookCalendarPlugin
    {
        #region constants
        /// <summary>
        /// Translation key; the lambdas below look it up each time a name is needed, not once here.
        /// </summary>
        const string PluginNameKey = "ManicTime.Plugin.OutlookCalendar.Name";

        /// <summary>
        /// Both constants hold the same string, but they key different registrations: the source
        /// name keys the loader, fetcher, entity factory and wizard, and the timeline name keys the
        /// type and timeline factory.
        /// </summary>
        public const string SourceTypeName = "ManicTime/OutlookCalendar";
        public const string TimelineTypeName = "ManicTime/OutlookCalendar";
        #endregion

        /// <summary>
        /// Registers the timeline type, its factories, and the source type with its loader, fetcher
        /// and wizard.
        /// </summary>
        public OutlookCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            OutlookCalendarDayViewLoader loader,
            Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel,
            OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
        {
            // Marked with WithAllowMultipleInstances before it is registered.
            var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName,
                    () => translator.GetTranslation(PluginNameKey))
                .WithAllowMultipleInstances();

            timelineTypeRegistry.RegisterTimeline(timelineType);
            // The factory closes over the timelineType registered above, so every created timeline
            // shares that instance and takes its default display name from it.
            timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName,
                () => new OutlookCalendarTimeline(timelineType, SourceTypeName, TimelineTypeName, t => t.TimelineType.GetDefaultDisplayName()));
            // Keyed by SourceTypeName rather than TimelineTypeName; every entity is created as a
            // SingleGroupActivity.
            timelineTypeRegistry.RegisterTimelineEntityFactory(SourceTypeName, () => new SingleGroupActivity());

            sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
            // Categorised as Offline and linked to the Outlook help topic.
            sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(PluginNameKey),
                    SourceTypeCategory.Offline)
                .WithHelpTopic(WebTopics.HelpAddOutlookTimeline));
            sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, outlookCalendarActivityFetcher);
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddOutlookCalendarSourceTimelineViewModel);
        }
    }
}
