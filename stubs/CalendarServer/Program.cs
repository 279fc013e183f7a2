// Stand-in for the cloud calendars: serves a data file of calendars on 127.0.0.1 until stopped.
// Arguments: the data file (calendars.json), the certificate file (PEM, written when missing; the
// temporary folder's calendar-server.pem), the http and https ports (5080, 5443). Under dotnet run
// a relative path is taken from this folder.
using CalendarServer;

var dataFile = Path.GetFullPath(args.ElementAtOrDefault(0) ?? "calendars.json");
var certificateFile = args.ElementAtOrDefault(1) ?? Path.Combine(Path.GetTempPath(), "calendar-server.pem");
await using var server = await LocalCalendarServer.StartAsync(dataFile, certificateFile,
    int.Parse(args.ElementAtOrDefault(2) ?? "5080"), int.Parse(args.ElementAtOrDefault(3) ?? "5443"));
Console.WriteLine($"GRAPH_BASE_ADDRESS={server.HttpAddress}");
Console.WriteLine($"GOOGLE_CALENDAR_BASE_ADDRESS={server.HttpAddress}/calendar/v3");
Console.WriteLine($"EWS_ADDRESS={server.HttpsAddress}/EWS/Exchange.asmx");
Console.WriteLine($"SSL_CERT_FILE={certificateFile}");
await server.WaitForShutdownAsync();
