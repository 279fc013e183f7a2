/*
 * Turns calendar items into timeline activities for a requested range, from either a legacy
 * Exchange web service (username and password stored in the timeline's properties) or the Office
 * 365 calendar service (access token). GetEvents chooses the source, queries a window widened by
 * one day on each side, and hands the items to the matching CreateActivities overload. Both
 * overloads put every activity into one new group, keep an all-day item only when it starts at the
 * shifted start of the range, and drop timed items that fall outside the range. The cloud path
 * blocks on its async calls and reads times through the user's time zone as reported by the
 * service.
 */
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Microsoft.Extensions.DependencyInjection;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using Finkit.ManicTime.Plugins.Timelines;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public static partial class ExchangeCalendarImporter
{
    public static Activity[] GetEvents(
        ExchangeCalendarTimeline timeline, 
        Func<Group> getNewGroup, 
        Func<Activity> getNewActivity, 
        DateTime from,
        DateTime to, 
        Office365CalendarService office365CalendarService, 
        Func<string, string> decryptPassword, 
        TimeSpan dayStartShift)
    {
        // The legacy path is taken only when both a username and a password are stored; otherwise
        // control falls through to the access token check.
        if(timeline.Properties.TryGetValue(ExchangeCalendarConstants.UsernameKeyName, out var userObj))
        {
            if (timeline.Properties.TryGetValue(ExchangeCalendarConstants.PasswordKeyName, out var passObj))
            {
                // The query window is one day wider on each side, so a one-day range fetches three
                // days; items outside the range are filtered out in CreateActivities.
                var calendarItems = ExchangeCalendarService.GetCalendarItems(
                    (string)userObj, decryptPassword((string)passObj), 
                    from.AddDays(-1), to.AddDays(1));

                return CreateActivities(getNewActivity, getNewGroup, calendarItems.ToArray(), from, to, dayStartShift);
            }
        }
        
        if (timeline.AccessToken != null)
        {
            // .Result blocks the calling thread until the request finishes, and any failure
            // surfaces wrapped in an AggregateException.
            var calendarItems = office365CalendarService.GetCalendarItems(from.AddDays(-1), to.AddDays(1), timeline).Result;
                
            // The returned time zone id is resolved to a TimeZoneInfo in CreateActivities and used
            // to convert every item's times.
            var userTimezoneInformation = office365CalendarService.GetTimezoneSetting(timeline).Result;

            return CreateActivities(getNewActivity, getNewGroup, calendarItems, from, to, dayStartShift, userTimezoneInformation);
        }

        // Reached when neither a complete username and password pair nor an access token is
        // present.
        throw new Exception(Strings.ErrorTimezoneReceivingMessage);
    }

    /// <summary>
    /// Office 365 variant: the range check and time conversion for timed items are left to
    /// CalendarItemService.GetTimes, which yields null for items to skip.
    /// </summary>
    private static Activity[] CreateActivities(
        Func<Activity> getNewActivity,
        Func<Group> getNewGroup,
        CalendarItem[] calendarItems,
        DateTime from,
        DateTime to,
        TimeSpan dayStartShift,
        Office365TimeZone userTimezoneInformation)
    {
        var activities = new List<Activity>();

        var group = getNewGroup();
        // DisplayKey must copy the group's display name before the next lines overwrite
        // DisplayName with the source name.
        group.DisplayKey = group.DisplayName;
        group.Color = ColorHelper.RgbValuesToColor(Office365Constants.DefaultColorR, Office365Constants.DefaultColorG, Office365Constants.DefaultColorB);
        group.DisplayName = Strings.SourceName;
        group.SourceId = Strings.SourceName;

        // FindSystemTimeZoneById throws TimeZoneNotFoundException when the id from the service is
        // not known to this machine, which aborts the whole import.
        var timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(userTimezoneInformation.TimeZone);
        
        for (var i = 0; i < calendarItems.Length; i++)
        {
            var calendarItem = calendarItems[i];
            
            if (calendarItem.IsAllDay)
            {
                // An all-day item is kept only when its start equals the range start moved by the
                // day start shift, so an all-day item is imported only on the day it begins.
                if (from.GetShiftedTime(dayStartShift) != calendarItem.Start.DateTime)
                    continue;
            }

            // All-day items also pass through here, but their result is ignored because their
            // times are set to the full range below.
            var calendarItemStartEnd = CalendarItemService.GetTimes(calendarItem, timeZoneInfo, 
                    from.GetShiftedTime(dayStartShift), to.GetShiftedTime(dayStartShift));

            if (!calendarItem.IsAllDay && calendarItemStartEnd == null)
                continue;

            var activity = getNewActivity();

            activity.SourceId = calendarItem.Id;

            activity.DisplayName = GetDisplayName(calendarItem);
            activity.DetailsDescription =
                activity.DisplayName.GetPluginDetailsDescription(calendarItem.Subject);

            activity.TooltipDescription =
                activity.DisplayName.GetPluginTooltipDescription(calendarItem.Subject);

            activity.Group = group;
            // An all-day item covers the whole requested range and is marked inactive.
            if (calendarItem.IsAllDay)
            {
                activity.StartTime = from;
                activity.IsActive = false;
                activity.EndTime = to;
            }
            else
            {
                activity.StartTime = calendarItemStartEnd.StartTime;
                activity.EndTime = calendarItemStartEnd.EndTime;
            }

            activities.Add(activity);
        }

        return activities.ToArray();
    }

    /// <summary>
    /// Legacy Exchange variant: times are converted with ToLocalTime, using the machine's local
    /// zone rather than a zone from the service.
    /// </summary>
    private static Activity[] CreateActivities(
        Func<Activity> getNewActivity,
        Func<Group> getNewGroup,
        Exchange365WS.CalendarItemType[] calendarItems,
        DateTime from,
        DateTime to,
        TimeSpan dayStartShift)
    {
        var activities = new List<Activity>();

        var group = getNewGroup();
        group.DisplayKey = group.DisplayName;
        group.Color = ColorHelper.RgbValuesToColor(Office365Constants.DefaultColorR, Office365Constants.DefaultColorG, Office365Constants.DefaultColorB);
        group.DisplayName = Strings.SourceName;
        group.SourceId = Strings.SourceName;
        
        for (var i = 0; i < calendarItems.Length; i++)
        {
            var calendarItem = calendarItems[i];

            if (calendarItem.IsAllDayEvent)
            {
                if (from.GetShiftedTime(dayStartShift) != calendarItem.Start.ToLocalTime())
                    continue;
            }

            // A timed item from the widened query window that does not overlap the range is
            // skipped, as in the cloud variant.
            if (!calendarItem.IsAllDayEvent && (calendarItem.Start.ToLocalTime() >= to || calendarItem.End.ToLocalTime() <= from))
                continue;

            var activity = getNewActivity();

            activity.SourceId = calendarItem.ItemId.Id;

            activity.DisplayName = GetDisplayName(calendarItem);
            activity.DetailsDescription =
                activity.DisplayName.GetPluginDetailsDescription(calendarItem.Subject);

            activity.TooltipDescription =
                activity.DisplayName.GetPluginTooltipDescription(calendarItem.Subject);

            activity.Group = group;
            if (calendarItem.IsAllDayEvent)
            {
                activity.StartTime = from;
                activity.IsActive = false;
                activity.EndTime = to;
            }
            else
            {
                // Timed items are clipped to the range; for example, an item from 9:00 to 11:00 in
                // a range from 10:00 to 18:00 becomes 10:00 to 11:00.
                activity.StartTime = from > calendarItem.Start.ToLocalTime() ? from : calendarItem.Start.ToLocalTime();
                activity.EndTime = to < calendarItem.End.ToLocalTime() ? to : calendarItem.End.ToLocalTime();
            }

            activities.Add(activity);
        }

        return activities.ToArray();
    }
}
