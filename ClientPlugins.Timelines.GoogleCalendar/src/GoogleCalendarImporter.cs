using System;
using System.Linq;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar;

/// <summary>
/// Turns each calendar returned for a timeline into one group and its timed events into activities
/// of that group.
/// </summary>
public class GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
{
    private readonly GoogleCalendarService gcalService = googleCalendarService;
    private readonly GlobalAppSettings appSettings = globalAppSettings;

    public Activity[] GetEvents(string timelineKey, Func<Group> createGroup, Func<Activity> createActivity, string[] calendarIds, DateTime from,
        DateTime to)
    {
        // Blocks on the task's Result, so this runs synchronously and a failed fetch surfaces as
        // an exception here.
        return gcalService.GetCalendarEvents(timelineKey, from, to, calendarIds).Result
            .SelectMany(a =>
            {
                // The day-start shift is read per calendar so the range filter uses the current
                // setting.
                var dayStartShift = appSettings.GetSnapshot().GetDayStartShift();
                var group = createGroup();
                group.DisplayName = group.DisplayKey = a.Title;
                group.Color = a.Color;
                group.SourceId = a.Id;
                // All-day events are dropped; an event is kept if it starts before the shifted end
                // and ends at or after the shifted start.
                return a.CalendarEvents
                    .Where(v => !v.IsAllDay
                                && v.StartTime.DateTime < to.AsStartDate(dayStartShift)
                                && v.EndTime.DateTime >= from.AsStartDate(dayStartShift))
                    .Select(v =>
                    {
                        var result = createActivity();
                        // Prefixing the group id keeps source ids distinct when calendars share
                        // event ids.
                        result.SourceId = $"{group.GroupId}_{v.Id}";
                        result.DisplayName = $"{v.Summary}{(string.IsNullOrEmpty(v.Location) ? "" : $" ({v.Location})")}";

                        if (!v.IsAllDay)
                        {
                            // Clips the event to the requested range: an event 08:00–18:00 with
                            // from 09:00 and to 17:00 becomes 09:00–17:00.
                            result.StartTime = new DateTimeOffset(from > v.StartTime.DateTime ? from : v.StartTime.DateTime);
                            result.EndTime = new DateTimeOffset(to < v.EndTime.DateTime ? to : v.EndTime.DateTime);
                        }
                        else
                        {
                            result.StartTime = new DateTimeOffset(from);
                            result.EndTime = new DateTimeOffset(to);
                            result.IsActive = false;
                        }

                        var description = v.Description;
                        result.DetailsDescription = result.DisplayName.GetPluginDetailsDescription(description);
                        result.TooltipDescription = result.DisplayName.GetPluginTooltipDescription(description);
                        result.Group = group;

                        return result;
                    });
            })
            .ToArray();
    }
}
