/*
 * Lists a calendar timeline's activities newest first, walking one day at a time from endDate back
 * to startDate. Each day's events come from the importer for that day's window, shifted by the day
 * start setting, and are sorted by end time descending. As an iterator, it calls the importer only
 * as the caller reads on.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GoogleCalendarImporter _googleCalendarImporter;
        private readonly GlobalAppSettings _globalAppSettings;

        public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter, GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _googleCalendarImporter = googleCalendarImporter;
            _globalAppSettings = globalAppSettings;
        }
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            // The shift is read once per enumeration, so a settings change mid-walk does not alter
            // later days.
            var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
            // If startDate exceeds endDate, nothing is yielded.
            for (var currentDate = endDate; currentDate >= startDate; currentDate--)
            {
                // The timeline must be a GoogleCalendarTimeline or the cast throws; the factories
                // let the importer create groups and activities tied to this timeline.
                var events = _googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)timeline).TimelineKey, () => _timelineEntityFactory.Create<Group>(timeline), () => _timelineEntityFactory.Create<Activity>(timeline),
                    ((GoogleCalendarTimeline)timeline).CalendarsToShow,
                    WindowsDayStartShiftHelper.AsStartDateTime(currentDate, dayStartShift),
                    WindowsDayStartShiftHelper.AsEndDateTime(currentDate, dayStartShift));
                foreach (var activity in events.OrderByDescending(a => a.EndTime))
                    yield return activity;
            }
        }
    }
}
