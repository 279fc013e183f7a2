/*
 * Turns Google Calendar events into timeline activities for a requested time range. GetEvents
 * fetches events for the given calendar ids, creates one group per returned calendar from its
 * title, color and id, then maps that calendar's timed events into activities attached to that
 * group, clipped to the range. The caller supplies the group and activity factories, so this class
 * only fills in their fields.
 */
using System;
using System.Linq;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
{
    private readonly GoogleCalendarService gcalService = googleCalendarService;
    private readonly GlobalAppSettings appSettings = globalAppSettings;

    public Activity[] GetEvents(string timelineKey, Func<Group> createGroup, Func<Activity> createActivity, string[] calendarIds, DateTime from,
        DateTime to)
    {
        // Blocks on the service task with Result, so a failed fetch throws here as an
        // AggregateException before any group is created.
        return gcalService.GetCalendarEvents(timelineKey, from, to, calendarIds).Result
            .SelectMany(calendar =>
            {
                // Read once per calendar while the array is built; the shift moves from and to
                // onto the configured day start for the overlap test below.
                var dayStartShift = appSettings.GetSnapshot().GetDayStartShift();
                var group = createGroup();
                group.DisplayName = group.DisplayKey = calendar.Title;
                group.Color = calendar.Color;
                group.SourceId = calendar.Id;
                // Keeps only events that overlap the shifted range: an event starting at or after
                // the shifted to, or ending before the shifted from, is dropped, and all-day
                // events are dropped as well.
                return calendar.CalendarEvents
                    .Where(calendarEvent => !calendarEvent.IsAllDay
                                && calendarEvent.StartTime.DateTime < to.AsStartDate(dayStartShift)
                                && calendarEvent.EndTime.DateTime >= from.AsStartDate(dayStartShift))
                    .Select(calendarEvent =>
                    {
                        var result = createActivity();
                        // Prefixing the group id keeps activity ids from different calendars
                        // distinct even when their event ids match.
                        result.SourceId = $"{group.GroupId}_{calendarEvent.Id}";
                        result.DisplayName = $"{calendarEvent.Summary}{(string.IsNullOrEmpty(calendarEvent.Location) ? "" : $" ({calendarEvent.Location})")}";

                        if (!calendarEvent.IsAllDay)
                        {
                            // Clamps to the unshifted range: with from 08:00, to 18:00 and an
                            // event from 17:00 to 19:00, the activity runs from 17:00 to 18:00.
                            result.StartTime = new DateTimeOffset(from > calendarEvent.StartTime.DateTime ? from : calendarEvent.StartTime.DateTime);
                            result.EndTime = new DateTimeOffset(to < calendarEvent.EndTime.DateTime ? to : calendarEvent.EndTime.DateTime);
                        }
                        else
                        {
                            result.StartTime = new DateTimeOffset(from);
                            result.EndTime = new DateTimeOffset(to);
                            result.IsActive = false;
                        }

                        result.DetailsDescription = result.DisplayName.GetPluginDetailsDescription(calendarEvent.Description);
                        result.TooltipDescription = result.DisplayName.GetPluginTooltipDescription(calendarEvent.Description);
                        result.Group = group;

                        return result;
                    });
            })
            .ToArray();
    }
}
