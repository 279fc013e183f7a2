using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GoogleCalendarImporter _googleCalendarImporter;

        public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _googleCalendarImporter = googleCalendarImporter;
        }
        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {

            // Runs on a worker thread, so onLoadComplete is called off the caller's thread, once
            // for all timelines.
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    var results = new Dictionary<Timeline, DayViewLoadResult>();
                    Exception error = null;
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        // A failure on one timeline gives a null result for it alone, is reported
                        // with the results, and does not stop the remaining timelines.
                        try
                        {
                            // Each result is kept, and the whole set is reported in one call.
                            results[timeline] = new DayViewLoadResult(_googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)timeline).TimelineKey, () => _timelineEntityFactory.Create<Group>(timeline), () => _timelineEntityFactory.Create<Activity>(timeline),
                                        ((GoogleCalendarTimeline)timeline).CalendarsToShow,
                                        fromLocalTime,
                                        toLocalTime), new Folder[0], null);
                        }
                        catch (Exception ex)
                        {
                            results[timeline] = null;
                            error = ex;
                        }
                    }

                    onLoadComplete(results, error);
                }
                catch (Exception ex)
                {
                    // Reached only by errors outside the per-timeline handler; every timeline then
                    // gets a null result.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
                }
            });
        }
    }
}
