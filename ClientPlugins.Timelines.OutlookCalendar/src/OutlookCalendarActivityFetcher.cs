/*
 * Lists a calendar timeline's activities one day at a time, with the newest day first. For each
 * day number from endDate down to startDate, it turns the day into start and end times using the
 * day-start shift. It then asks OutlookCalendarImporter for that day's events, passing callbacks
 * that create groups and activities bound to the timeline. The body is an iterator, so no settings
 * are read and no events are fetched until the caller starts enumerating.
 */
using Finkit.ManicTime.Client.Plugins;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Time;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Shared.AppSettings.Settings.General;
using Finkit.ManicTime.Shared.AppSettings;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;

        public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query,
            DefaultNodeBehavior defaultNodeBehavior)
        {
            DayStartShift dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();

            // Counting down makes later days come out first; for example, startDate 10 and endDate
            // 12 visit days 12, 11, 10, and a startDate above endDate yields nothing.
            for (int i = endDate; i >= startDate; i--)
            {
                // The cast throws InvalidCastException for any timeline that is not an
                // OutlookCalendarTimeline.
                var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;

                Group GetGroup() => _timelineEntityFactory.Create<Group>(outlookCalendarTimeline);
                Activity GetActivity() => _timelineEntityFactory.Create<Activity>(outlookCalendarTimeline);

                // Sorting by descending end time orders events only within the current day; the
                // order across days comes from the outer loop.
                foreach (var activity in OutlookCalendarImporter.GetEvents(outlookCalendarTimeline.OutlookCalendars, outlookCalendarTimeline.UseCategories, GetGroup, GetActivity, i.AsStartDateTime(dayStartShift), i.AsEndDateTime(dayStartShift), dayStartShift).OrderByDescending(a => a.EndTime))
                {
                    yield return activity;
                }
            }
        }
    }
}
