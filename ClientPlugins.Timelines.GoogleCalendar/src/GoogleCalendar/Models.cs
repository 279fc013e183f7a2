using System;
using System.Collections.Generic;

namespace ManicTime.GoogleCalendar;

/// <summary>
/// A calendar of the user's calendar list, with its events in the asked range.
/// </summary>
public class GoogleCalendar
{
    public string Id { get; set; }
    public string Title { get; set; }
    public int Color { get; set; }
    public List<GoogleCalendarEvent> CalendarEvents { get; set; } = new();
}

/// <summary>
/// An event, its times in local time; an all-day event runs from its first day's midnight to the
/// midnight after its last day.
/// </summary>
public class GoogleCalendarEvent
{
    public string Id { get; set; }
    public string Summary { get; set; }
    public string Location { get; set; }
    public string Description { get; set; }
    public bool IsAllDay { get; set; }
    public DateTimeOffset StartTime { get; set; }
    public DateTimeOffset EndTime { get; set; }
}
