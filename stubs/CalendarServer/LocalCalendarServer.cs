// Stand-in for the cloud calendars (Microsoft Graph, Google Calendar, Exchange Web Services): one
// local server that answers the requests the calendar plug-ins send, computed from a data file of
// calendars and events, and refuses a wrong token or password.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Linq;

namespace CalendarServer;

public class CalendarData
{
    public string GraphToken { get; set; }
    public string GoogleToken { get; set; }
    public string EwsUser { get; set; }
    public string EwsPassword { get; set; }
    public string MailboxTimeZone { get; set; } = "UTC";
    public List<Calendar> Calendars { get; set; } = new();
}

public class Calendar
{
    public string Id { get; set; }
    public string Title { get; set; }
    public string Color { get; set; }
    public List<CalendarEvent> Events { get; set; } = new();
}

/// <summary>An event; an all-day one has dates ("2026-12-14") for start and end (exclusive).</summary>
public class CalendarEvent
{
    public string Id { get; set; }
    public string Subject { get; set; }
    public string Location { get; set; }
    public string Description { get; set; }
    public bool AllDay { get; set; }
    public string Start { get; set; }
    public string End { get; set; }
}

public sealed class LocalCalendarServer : IAsyncDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
    private static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";

    private readonly WebApplication _app;
    private readonly string _dataFile;

    private LocalCalendarServer(WebApplication app, string dataFile)
    {
        _app = app;
        _dataFile = dataFile;
    }

    public string HttpAddress { get; private set; }
    public string HttpsAddress { get; private set; }

    /// <summary>Starts on 127.0.0.1 (port 0: any free one), https with the certificate in the file, made when missing.</summary>
    public static async Task<LocalCalendarServer> StartAsync(string dataFile, string certificateFile, int httpPort = 0, int httpsPort = 0)
    {
        _ = JsonSerializer.Deserialize<CalendarData>(File.ReadAllText(dataFile), Json);
        var certificate = LoadOrCreateCertificate(certificateFile);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.Listen(IPAddress.Loopback, httpPort);
            k.Listen(IPAddress.Loopback, httpsPort, l => l.UseHttps(certificate));
        });
        var app = builder.Build();
        var server = new LocalCalendarServer(app, dataFile);
        server.MapRoutes();
        await app.StartAsync();
        var addresses = app.Urls.ToList();
        server.HttpAddress = addresses.First(a => a.StartsWith("http:"));
        server.HttpsAddress = addresses.First(a => a.StartsWith("https:"));
        return server;
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public ValueTask DisposeAsync() => _app.DisposeAsync();

    private CalendarData Data => JsonSerializer.Deserialize<CalendarData>(File.ReadAllText(_dataFile), Json);

    private void MapRoutes()
    {
        // Microsoft Graph: the mailbox's time zone, and the default (first) calendar's view.
        _app.MapGet("/v1.0/me/mailboxSettings/timeZone", (HttpContext c) =>
            Authorized(c, Data.GraphToken) ? Results.Json(new { value = Data.MailboxTimeZone }) : Results.Unauthorized());
        // Every matching event comes in one response, in data file order; $top, $select and
        // $orderby are ignored and no @odata.nextLink is sent, unlike Graph, which pages its
        // results.
        _app.MapGet("/v1.0/me/calendarView", (HttpContext c, DateTimeOffset startDateTime, DateTimeOffset endDateTime) =>
        {
            var data = Data;
            if (!Authorized(c, data.GraphToken))
                return Results.Unauthorized();
            var prefer = c.Request.Headers["Prefer"].ToString();
            var zoneId = prefer.Contains("outlook.timezone=") ? prefer.Split('"')[1] : "UTC";
            var zone = TimeZoneInfo.FindSystemTimeZoneById(zoneId);
            var items = Between(data.Calendars.FirstOrDefault(), startDateTime, endDateTime, zone).Select(e => new
            {
                id = e.Id,
                subject = e.Subject,
                isAllDay = e.AllDay,
                location = new { displayName = e.Location ?? "" },
                start = new { dateTime = WallClock(e.Start, e.AllDay, zone), timeZone = zoneId },
                end = new { dateTime = WallClock(e.End, e.AllDay, zone), timeZone = zoneId }
            });
            return Results.Json(new { value = items });
        });

        // Google Calendar API v3: the calendar list, and a calendar's events in a range.
        _app.MapGet("/calendar/v3/users/me/calendarList", (HttpContext c) =>
        {
            var data = Data;
            return Authorized(c, data.GoogleToken)
                ? Results.Json(new { items = data.Calendars.Select(k => new { id = k.Id, summary = k.Title, backgroundColor = k.Color }) })
                : Results.Unauthorized();
        });
        // All matching events come in one response; maxResults, pageToken and orderBy are ignored
        // and no nextPageToken is sent, unlike the Google Calendar API, which pages them.
        _app.MapGet("/calendar/v3/calendars/{calendarId}/events", (HttpContext c, string calendarId, DateTimeOffset timeMin, DateTimeOffset timeMax) =>
        {
            var data = Data;
            if (!Authorized(c, data.GoogleToken))
                return Results.Unauthorized();
            var calendar = data.Calendars.FirstOrDefault(k => k.Id == calendarId);
            if (calendar == null)
                return Results.NotFound();
            var zone = TimeZoneInfo.FindSystemTimeZoneById(data.MailboxTimeZone);
            var items = Between(calendar, timeMin, timeMax, zone).Select(e => new
            {
                id = e.Id,
                summary = e.Subject,
                location = e.Location,
                description = e.Description,
                start = e.AllDay ? (object)new { date = e.Start } : new { dateTime = e.Start },
                end = e.AllDay ? (object)new { date = e.End } : new { dateTime = e.End }
            });
            return Results.Json(new { items });
        });

        // Exchange Web Services: FindItem on the calendar folder, with Basic authentication.
        _app.MapPost("/EWS/Exchange.asmx", async (HttpContext c) =>
        {
            var data = Data;
            var credentials = c.Request.Headers.Authorization.ToString();
            if (credentials != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{data.EwsUser}:{data.EwsPassword}")))
            {
                c.Response.Headers.WWWAuthenticate = "Basic realm=\"EWS\"";
                return Results.Unauthorized();
            }

            var request = await XDocument.LoadAsync(c.Request.Body, LoadOptions.None, c.RequestAborted);
            var view = request.Descendants(Messages + "CalendarView").Single();
            var zone = TimeZoneInfo.FindSystemTimeZoneById(data.MailboxTimeZone);
            // The folder named in the request is ignored and the first calendar always answers,
            // where Exchange searches the requested folder.
            var items = Between(data.Calendars.FirstOrDefault(), Instant((string)view.Attribute("StartDate")), Instant((string)view.Attribute("EndDate")), zone)
                .Take((int?)view.Attribute("MaxEntriesReturned") ?? int.MaxValue)
                .Select(e => new XElement(Types + "CalendarItem",
                    new XElement(Types + "ItemId", new XAttribute("Id", e.Id)),
                    new XElement(Types + "Subject", e.Subject),
                    new XElement(Types + "Start", ToInstant(e.Start, e.AllDay, zone).UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ")),
                    new XElement(Types + "End", ToInstant(e.End, e.AllDay, zone).UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ")),
                    new XElement(Types + "IsAllDayEvent", e.AllDay ? "true" : "false"),
                    new XElement(Types + "Location", e.Location ?? "")));
            var response = new XDocument(new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "s", Soap), new XAttribute(XNamespace.Xmlns + "m", Messages), new XAttribute(XNamespace.Xmlns + "t", Types),
                new XElement(Soap + "Body",
                    new XElement(Messages + "FindItemResponse",
                        new XElement(Messages + "ResponseMessages",
                            new XElement(Messages + "FindItemResponseMessage", new XAttribute("ResponseClass", "Success"),
                                new XElement(Messages + "ResponseCode", "NoError"),
                                new XElement(Messages + "RootFolder", new XElement(Types + "Items", items))))))));
            return Results.Text(response.ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8");
        });
    }

    /// <summary>
    /// A refusal here has an empty body, where Graph and Google send a JSON error.
    /// </summary>
    private static bool Authorized(HttpContext context, string token) =>
        context.Request.Headers.Authorization.ToString() == "Bearer " + token;

    private static DateTimeOffset Instant(string text) => DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);

    /// <summary>The events that overlap the range; an all-day event's dates are days of the given zone.</summary>
    private static IEnumerable<CalendarEvent> Between(Calendar calendar, DateTimeOffset from, DateTimeOffset to, TimeZoneInfo zone) =>
        (calendar?.Events ?? new()).Where(e => ToInstant(e.Start, e.AllDay, zone) < to && ToInstant(e.End, e.AllDay, zone) > from);

    private static DateTimeOffset ToInstant(string time, bool allDay, TimeZoneInfo zone)
    {
        if (!allDay)
            return DateTimeOffset.Parse(time, CultureInfo.InvariantCulture);
        var midnight = DateTime.Parse(time, CultureInfo.InvariantCulture);
        return new DateTimeOffset(midnight, zone.GetUtcOffset(midnight));
    }

    /// <summary>The time as a wall clock of the zone; an all-day event's date at midnight.</summary>
    private static string WallClock(string time, bool allDay, TimeZoneInfo zone) =>
        (allDay ? DateTime.Parse(time, CultureInfo.InvariantCulture) : TimeZoneInfo.ConvertTime(ToInstant(time, false, zone), zone).DateTime)
        .ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture);

    /// <summary>A self-signed certificate for 127.0.0.1 and localhost, kept in PEM files so that a run can trust it.</summary>
    private static X509Certificate2 LoadOrCreateCertificate(string certificateFile)
    {
        var keyFile = certificateFile + ".key";
        if (!File.Exists(certificateFile) || !File.Exists(keyFile))
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
            using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
            File.WriteAllText(certificateFile, created.ExportCertificatePem());
            File.WriteAllText(keyFile, key.ExportPkcs8PrivateKeyPem());
        }

        using var pem = X509Certificate2.CreateFromPemFile(certificateFile, keyFile);
        return X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null);
    }
}
