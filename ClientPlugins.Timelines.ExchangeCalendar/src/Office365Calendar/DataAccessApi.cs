using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading.Tasks;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar;

/// <summary>
/// Reads the signed-in user's calendar from Microsoft Graph. The address comes from the
/// GRAPH_BASE_ADDRESS setting, else the service's own.
/// </summary>
public class DataAccessApi
{
    /// <summary>
    /// One client serves all instances and requests. Each request carries its full address, so the
    /// client itself has no base address set.
    /// </summary>
    private static readonly HttpClient Client = new();

    private static string BaseAddress =>
        (Environment.GetEnvironmentVariable("GRAPH_BASE_ADDRESS") ?? "https://graph.microsoft.com").TrimEnd('/') + "/v1.0/me/";

    /// <summary>
    /// The default calendar's items between the two times, their times read in the mailbox's time
    /// zone.
    /// </summary>
    public async Task<CalendarItem[]> GetCalendarItems(string accessToken, DateTime from, DateTime to)
    {
        // Fetched first because the Prefer header below needs the mailbox zone name.
        var timeZone = await GetCalendarTimeZoneSetting(accessToken).ConfigureAwait(false);
        // DateTimeOffset takes the offset from each value's Kind, and Unspecified counts as local.
        // Escaping keeps the offset's "+" from being read as a space.
        var request = CreateRequest(accessToken, "calendarView?startDateTime=" + Uri.EscapeDataString(new DateTimeOffset(from).ToString("o"))
            + "&endDateTime=" + Uri.EscapeDataString(new DateTimeOffset(to).ToString("o")) + "&$top=500");
        // Makes the service return start and end as wall-clock times in this zone rather than in
        // its default.
        request.Headers.Add("Prefer", $"outlook.timezone=\"{timeZone.TimeZone}\"");
        return (await SendAsync<CalendarView>(request).ConfigureAwait(false)).Value;
    }

    public Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken) =>
        SendAsync<Office365TimeZone>(CreateRequest(accessToken, "mailboxSettings/timeZone"));

    private static HttpRequestMessage CreateRequest(string accessToken, string path)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, BaseAddress + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return request;
    }

    private static async Task<T> SendAsync<T>(HttpRequestMessage request)
    {
        using var response = await Client.SendAsync(request).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"{(int)response.StatusCode} {response.ReasonPhrase}: {await response.Content.ReadAsStringAsync().ConfigureAwait(false)}");
        }

        return await response.Content.ReadFromJsonAsync<T>().ConfigureAwait(false);
    }

    private class CalendarView
    {
        [System.Text.Json.Serialization.JsonPropertyName("value")]
        public CalendarItem[] Value { get; set; }
    }
}
