using System.Text.Json;
using CalendarServer;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace Tests;

/// <summary>
/// The local calendar server with the tests' calendars, started once, and the calendar jobs as the
/// host runs them. Event times are local times of Day.
/// </summary>
internal static class Calendars
{
    /// <summary>
    /// Every event time below is an hour offset from this day's local midnight.
    /// </summary>
    public static readonly DateTime Day = new(2026, 12, 14);

    /// <summary>
    /// Lazy starts the server once for the whole test run and sets the address variables inside the
    /// same step.
    /// </summary>
    private static readonly Lazy<LocalCalendarServer> Server = new(() =>
    {
        var data = new CalendarData
        {
            GraphToken = "graph-token",
            GoogleToken = "google-token",
            EwsUser = "me@example.com",
            EwsPassword = "secret",
            MailboxTimeZone = TimeZoneInfo.Local.Id,
            Calendars =
            {
                new Calendar
                {
                    Id = "work", Title = "Work", Color = "#4986e7",
                    Events =
                    {
                        Event("standup", "Standup", 9, 0.25, "Room 4"),
                        Event("late", "Late review", 23, 2),
                        Event("yesterday", "Yesterday", -3, 1),
                        new CalendarEvent { Id = "holiday", Subject = "Holiday", AllDay = true, Start = "2026-12-15", End = "2026-12-16" }
                    }
                },
                new Calendar { Id = "home", Title = "Home", Color = "#16a765", Events = { Event("dentist", "Dentist", 16, 1) } }
            }
        };
        var dataFile = Path.GetTempFileName();
        File.WriteAllText(dataFile, JsonSerializer.Serialize(data, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        var server = LocalCalendarServer.StartAsync(dataFile, Environment.GetEnvironmentVariable("SSL_CERT_FILE") ?? Path.GetTempFileName()).Result;
        Environment.SetEnvironmentVariable("GRAPH_BASE_ADDRESS", server.HttpAddress);
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_BASE_ADDRESS", server.HttpAddress + "/calendar/v3");
        Environment.SetEnvironmentVariable("EWS_ADDRESS", server.HttpsAddress + "/EWS/Exchange.asmx");
        return server;
    });

    /// <summary>
    /// Day has no kind, so DateTimeOffset gives it the local offset. Example: startHour 9 and hours
    /// 0.25 give 09:00 to 09:15 local, written in round-trip "o" form.
    /// </summary>
    private static CalendarEvent Event(string id, string subject, double startHour, double hours, string location = null) => new()
    {
        Id = id, Subject = subject, Location = location,
        Start = new DateTimeOffset(Day.AddHours(startHour)).ToString("o"),
        End = new DateTimeOffset(Day.AddHours(startHour + hours)).ToString("o")
    };

    public static PluginHost Start()
    {
        // Forces the server and its address variables into place before the host builds its
        // calendar clients.
        _ = Server.Value;
        return TestHost.Start();
    }

    public static Timeline Create(this PluginHost host, string type) =>
        host.Services.GetRequiredService<ITimelineFactory>().Create(type, "");

    /// <summary>The day view of one day, as the registered loader reports it.</summary>
    public static (DayViewLoadResult Result, Exception Error) LoadDay(this PluginHost host, Timeline timeline, DateTime day)
    {
        // TrySetResult keeps a second callback from throwing; a loader that never calls back ends
        // in TimeoutException after 30 seconds.
        var done = new TaskCompletionSource<(DayViewLoadResult, Exception)>();
        host.Services.GetRequiredService<SourceTypeRegistry>().DayViewLoaders[timeline.SourceTypeName].BeginLoad(
            new Dictionary<Timeline, object> { [timeline] = null }, day, day.AddDays(1),
            (results, error) => done.TrySetResult((results[timeline], error)));
        return done.Task.Wait(TimeSpan.FromSeconds(30)) ? done.Task.Result : throw new TimeoutException();
    }

    /// <summary>
    /// Both days are passed as DateOnly day numbers (days since 0001-01-01); the time of day is
    /// dropped.
    /// </summary>
    public static Activity[] Fetch(this PluginHost host, Timeline timeline, DateTime first, DateTime last, string query = null) =>
        host.Services.GetRequiredService<SourceTypeRegistry>().ActivityFetchers[timeline.SourceTypeName]
            .Enumerate(timeline, DateOnly.FromDateTime(first).DayNumber, DateOnly.FromDateTime(last).DayNumber, query, DefaultNodeBehavior.None).ToArray();

    /// <summary>
    /// For example "Standup 14 09:00-14 09:15", with " inactive" added when the activity is not
    /// active.
    /// </summary>
    public static string Times(Activity a) => $"{a.DisplayName} {a.StartTime.LocalDateTime:dd HH:mm}-{a.EndTime.LocalDateTime:dd HH:mm}{(a.IsActive ? "" : " inactive")}";

    /// <summary>
    /// Unwraps nested AggregateExceptions through InnerException. Anything else, or an aggregate
    /// with no inner exception, comes back as it is.
    /// </summary>
    public static Exception Innermost(Exception e) => e is AggregateException { InnerException: { } inner } ? Innermost(inner) : e;
}
