/*
 * Loads calendar activities for several timelines at once for a day view, doing the work on a
 * queued worker thread and reporting through a callback. For each timeline it builds the same
 * group and activity factory callbacks as the activity fetcher and asks the calendar service for
 * entries in the local-time window. It keeps only the entries that overlap the window and wraps
 * them in a DayViewLoadResult with no folders and no timestamp. Either every timeline gets such a
 * result, or on any exception every timeline gets a default result together with the exception.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using System;
using System.Collections.Generic;
using System.Linq;
using Group = Finkit.ManicTime.Plugins.Groups.Group;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// The <see cref="ExchangeCalendarDayViewLoader"/> class loads day view results from the calendar data source.
    /// The loading itself runs on a background thread.
    /// </summary>
    public partial class ExchangeCalendarDayViewLoader : IDayViewLoader
    {
        /// <summary>
        /// Produces the Group and Activity objects the service fills, each bound to the timeline
        /// captured in the lambdas below.
        /// </summary>
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalendarService;
        private readonly Finkit.ManicTime.Common.Servers.Repositories.IPE _ipe;
        private readonly Finkit.ManicTime.Shared.AppSettings.GlobalAppSettings _globalAppSettings;

        public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalendarService, Finkit.ManicTime.Common.Servers.Repositories.IPE ipe, Finkit.ManicTime.Shared.AppSettings.GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _credentials = credentials;
            _office365CalendarService = office365CalendarService;
            _ipe = ipe;
            _globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// Returns at once. The callback runs later on a worker thread, so callers must marshal to
        /// the UI thread themselves. An exception thrown inside the work item is passed to
        /// onLoadComplete.
        /// </summary>
        public void BeginLoad(Dictionary<Timeline, object?> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>?, Exception?> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    // Only the keys are read here. ToDictionary runs the fetch for each timeline
                    // in turn on this worker thread, and one failing timeline abandons the whole
                    // dictionary and sends control to the catch block.
                    Dictionary<Timeline, Activity[]> timelines2Activities = timelinesWithTimestamps.Keys.ToDictionary(timeline => timeline, timeline =>
                    {
                        #region query handling - creating groups
                        Field? groupByField = GetGroupByField(timeline);
                        Func<Group>? createGroup = groupByField is not null ? () => _timelineEntityFactory.Create<Group>(timeline) : default(Func<Group>?);
                        #endregion

                        #region query handling - create activities
                        Func<Activity> createActivityEntity = () => _timelineEntityFactory.Create<Activity>(timeline);
                        #endregion

                        // The filter keeps entries that overlap the window even partly. With a
                        // 09:00–17:00 window, an 08:00–09:00 entry is dropped because its EndTime
                        // is not after 09:00, while a 16:30–18:00 entry is kept. ToArray forces
                        // the enumeration here, inside the try, so service errors are caught below
                        // instead of surfacing later.
                        return _office365CalendarService.EnumerateCalendarEntries(timeline, createGroup, createActivityEntity, fromLocalTime, toLocalTime, null, Field.Any, parentGroup: null, default(DefaultNodeBehavior)).Where(a => a.StartTime < toLocalTime && a.EndTime > fromLocalTime).ToArray();
                    });

                    // Folders are always empty and timestamp is always null, so each result
                    // carries only the filtered activities.
                    Dictionary<Timeline, DayViewLoadResult> timelines2DayViews = timelines2Activities.ToDictionary(entry => entry.Key, entry => new DayViewLoadResult(activities: entry.Value, folders: Array.Empty<Folder>(), timestamp: null));
                    onLoadComplete(timelines2DayViews, null);
                }
                catch (Exception ex)
                {
                    // A failed fetch is reported for every timeline, with a null result for each.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(timeline => timeline, timeline => default(DayViewLoadResult)), ex);
                }
            });
        }
    }
}
