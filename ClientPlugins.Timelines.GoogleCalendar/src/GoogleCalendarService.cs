using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Util.Store;
using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar;

/// <summary>
/// Reads calendars through the Google Calendar API v3, signed in per timeline key. The client
/// secrets (client_secrets.json) and the users' tokens are kept in the plug-in's content folder;
/// the API's address comes from the GOOGLE_CALENDAR_BASE_ADDRESS setting, else the service's own.
/// </summary>
public class GoogleCalendarService(string contentDir)
{
    /// <summary>
    /// One HttpClient is shared by all requests. Authorization goes on each request message rather
    /// than on the client, so timelines with different keys do not overwrite each other's tokens.
    /// </summary>
    private static readonly HttpClient Client = new();
    /// <summary>
    /// Read-only access: the plug-in only reads calendars and events.
    /// </summary>
    private static readonly string[] Scopes = { "https://www.googleapis.com/auth/calendar.readonly" };

    private static string BaseAddress =>
        (Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_BASE_ADDRESS") ?? "https://www.googleapis.com/calendar/v3").TrimEnd('/');

    /// <summary>
    /// The stored credential of the key, or a new one from Google's sign-in in a browser.
    /// </summary>
    public Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken)
    {
        ClientSecrets secrets = GoogleClientSecrets.FromFile(Path.Combine(contentDir, "client_secrets.json")).Secrets;
        // With fullPath true, FileDataStore uses contentDir as given rather than a folder under
        // AppData. Tokens are stored under the timeline key.
        return GoogleWebAuthorizationBroker.AuthorizeAsync(secrets, Scopes, timelineKey, cancellationToken, new FileDataStore(contentDir, true));
    }

    /// <summary>
    /// Every calendar in the user's list, all unticked; an entry without "summary" throws.
    /// </summary>
    public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
    {
        using JsonDocument list = await GetAsync(timelineKey, "/users/me/calendarList").ConfigureAwait(false);
        return list.RootElement.GetProperty("items").EnumerateArray()
            .Select(c => new GoogleCalendarListItem { Id = c.GetProperty("id").GetString(), Name = c.GetProperty("summary").GetString() })
            .ToArray();
    }

    /// <summary>
    /// The asked calendars with their events between from and to, recurring events expanded.
    /// </summary>
    public async Task<IEnumerable<ManicTime.GoogleCalendar.GoogleCalendar>> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
    {
        using JsonDocument list = await GetAsync(timelineKey, "/users/me/calendarList").ConfigureAwait(false);
        var calendars = new List<ManicTime.GoogleCalendar.GoogleCalendar>();
        // A null calendarIds matches nothing. Calendars follow the order of the user's list, not
        // of calendarIds, and an id repeated in calendarIds still yields one calendar.
        foreach (JsonElement entry in list.RootElement.GetProperty("items").EnumerateArray().Where(c => calendarIds?.Contains(c.GetProperty("id").GetString()) == true))
        {
            var calendar = new ManicTime.GoogleCalendar.GoogleCalendar
            {
                Id = entry.GetProperty("id").GetString(),
                Title = entry.GetProperty("summary").GetString(),
                Color = entry.TryGetProperty("backgroundColor", out JsonElement color) ? int.Parse(color.GetString().TrimStart('#'), NumberStyles.HexNumber) : 0
            };
            using JsonDocument events = await GetAsync(timelineKey, $"/calendars/{Uri.EscapeDataString(calendar.Id)}/events?singleEvents=true&orderBy=startTime"
                + $"&timeMin={Uri.EscapeDataString(new DateTimeOffset(from).ToString("o"))}&timeMax={Uri.EscapeDataString(new DateTimeOffset(to).ToString("o"))}").ConfigureAwait(false);
            calendar.CalendarEvents = events.RootElement.GetProperty("items").EnumerateArray().Select(e => new GoogleCalendarEvent
            {
                Id = e.GetProperty("id").GetString(),
                Summary = Text(e, "summary"),
                Location = Text(e, "location"),
                Description = Text(e, "description"),
                IsAllDay = e.GetProperty("start").TryGetProperty("date", out _),
                StartTime = Time(e.GetProperty("start")),
                EndTime = Time(e.GetProperty("end"))
            }).ToList();
            calendars.Add(calendar);
        }

        return calendars;
    }

    private static string Text(JsonElement element, string name) =>
        element.TryGetProperty(name, out JsonElement value) ? value.GetString() : null;

    /// <summary>
    /// Timed values are converted to local time. An all-day "date" becomes local midnight of that
    /// day, since the parsed DateTime has no kind.
    /// </summary>
    private static DateTimeOffset Time(JsonElement time) =>
        time.TryGetProperty("dateTime", out JsonElement dateTime)
            ? DateTimeOffset.Parse(dateTime.GetString(), CultureInfo.InvariantCulture).ToLocalTime()
            : new DateTimeOffset(DateTime.Parse(time.GetProperty("date").GetString(), CultureInfo.InvariantCulture));

    /// <summary>
    /// Credentials are fetched for every request, and the access token they give is refreshed when
    /// it has expired. A non-success status throws with code and reason, for example "401
    /// Unauthorized". The caller disposes the returned document.
    /// </summary>
    private async Task<JsonDocument> GetAsync(string timelineKey, string path)
    {
        UserCredential credential = await GetCredentialsAsync(timelineKey, CancellationToken.None).ConfigureAwait(false);
        using var request = new HttpRequestMessage(HttpMethod.Get, BaseAddress + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await credential.GetAccessTokenForRequestAsync().ConfigureAwait(false));
        using HttpResponseMessage response = await Client.SendAsync(request).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"{(int)response.StatusCode} {response.ReasonPhrase}");
        }

        // Parsing is awaited here, before the response is disposed, because the stream belongs to
        // the response.
        return await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync().ConfigureAwait(false)).ConfigureAwait(false);
    }
}
