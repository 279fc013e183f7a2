using System;
using System.Text.Json.Serialization;

namespace ManicTime.Office365Calendar.Models;

/// <summary>
/// An event of a calendar view, as Microsoft Graph gives it.
/// </summary>
public class CalendarItem
{
    [JsonPropertyName("id")]
    public string Id { get; set; }

    [JsonPropertyName("subject")]
    public string Subject { get; set; }

    [JsonPropertyName("isAllDay")]
    public bool IsAllDay { get; set; }

    [JsonPropertyName("start")]
    public DateTimeTimeZone Start { get; set; }

    [JsonPropertyName("end")]
    public DateTimeTimeZone End { get; set; }

    [JsonPropertyName("location")]
    public Location Location { get; set; }
}

/// <summary>
/// A wall-clock time in the zone that the request asked for.
/// </summary>
public class DateTimeTimeZone
{
    [JsonPropertyName("dateTime")]
    public DateTime DateTime { get; set; }

    [JsonPropertyName("timeZone")]
    public string TimeZone { get; set; }
}

public class Location
{
    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; }
}

/// <summary>
/// The mailbox's time zone.
/// </summary>
public class Office365TimeZone
{
    [JsonPropertyName("value")]
    public string TimeZone { get; set; }
}
