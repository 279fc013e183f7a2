/*
 * Loads calendar events for a day view in a queued work item and reports every requested
 * timeline's result in one onLoadComplete call. Each timeline is cast to OutlookCalendarTimeline
 * and its events between fromLocalTime and toLocalTime are fetched from OutlookCalendarImporter,
 * using the day-start shift and factory callbacks for groups and activities. Only the dictionary's
 * keys are used; the timestamp values are ignored. Failures are caught per timeline, so each key
 * still gets an entry in the results.
 */
using System;
using Finkit.ManicTime.Shared.Helpers;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Time;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.AppSettings.Settings.General;
using Finkit.ManicTime.Shared.AppSettings;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;

        public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // BeginLoad hands the work to ThreadHelper.QueueUserWorkItem, and results come back
            // only through onLoadComplete, which is called from inside that delegate.
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    var results = new Dictionary<Timeline, DayViewLoadResult>();
                    // Stays null when every timeline loads; when several fail, only the last
                    // exception is kept and passed to the callback.
                    Exception error = null;
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        // This inner catch keeps one failing timeline from stopping the rest. The
                        // failed timeline gets a default result, and its exception is reported.
                        try
                        {
                                // The settings snapshot is read again for each timeline.
                                DayStartShift dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();


                            var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;

                            Group GetGroup() => _timelineEntityFactory.Create<Group>(outlookCalendarTimeline);
                            Activity GetActivity() => _timelineEntityFactory.Create<Activity>(outlookCalendarTimeline);

                            // Each result is kept, and all are reported together at the end, in one call.
                            results[timeline] =
                                new DayViewLoadResult(OutlookCalendarImporter.GetEvents(outlookCalendarTimeline.OutlookCalendars, outlookCalendarTimeline.UseCategories, GetGroup, GetActivity, fromLocalTime, toLocalTime, dayStartShift),
                                    Array.Empty<Folder>(), null);
                        }
                        catch (Exception ex)
                        {
                            ApplicationLog.WriteError(ex);
                            // The failed timeline still gets an entry, holding the default
                            // DayViewLoadResult, so every key appears in the results.
                            results[timeline] = default(DayViewLoadResult);
                            error = ex;
                        }
                    }

                    onLoadComplete(results, error);
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                    // This also runs if onLoadComplete throws, in which case the callback is
                    // called a second time, now with the default result for every key.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, _ =>
                        default(DayViewLoadResult)), ex);
                }
            });
        }
    }
}
