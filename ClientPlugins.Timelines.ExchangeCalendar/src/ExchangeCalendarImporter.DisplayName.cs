using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public static partial class ExchangeCalendarImporter
{
    /// <summary>
    /// The subject, with the location in brackets when there is one.
    /// </summary>
    private static string GetDisplayName(CalendarItem calendarItem) =>
        GetDisplayName(calendarItem.Subject, calendarItem.Location?.DisplayName);

    private static string GetDisplayName(Exchange365WS.CalendarItemType calendarItem) =>
        GetDisplayName(calendarItem.Subject, calendarItem.Location);

    private static string GetDisplayName(string subject, string location) =>
        $"{subject}{(string.IsNullOrEmpty(location) ? "" : $" ({location})")}";
}
