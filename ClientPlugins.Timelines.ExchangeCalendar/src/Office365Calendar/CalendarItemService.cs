using System;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar;

public static class Office365Constants
{
    public const int DefaultColorR = 0x00;
    public const int DefaultColorG = 0x78;
    public const int DefaultColorB = 0xd4;
}

public class CalendarItemTimes
{
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
}

public static class CalendarItemService
{
    /// <summary>
    /// The item's times in local time, clipped to from and to, or null when the item lies outside
    /// them. The item's times are read in the given zone.
    /// </summary>
    public static CalendarItemTimes GetTimes(CalendarItem calendarItem, TimeZoneInfo timeZone, DateTime from, DateTime to)
    {
        var start = TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(calendarItem.Start.DateTime, DateTimeKind.Unspecified), timeZone, TimeZoneInfo.Local);
        var end = TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(calendarItem.End.DateTime, DateTimeKind.Unspecified), timeZone, TimeZoneInfo.Local);
        if (start >= to || end <= from)
        {
            return null;
        }

        return new CalendarItemTimes
        {
            StartTime = start < from ? from : start,
            EndTime = end > to ? to : end
        };
    }
}
