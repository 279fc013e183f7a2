// The start: does the host's part and no more. It loads every plug-in as the host does, then runs
// the one job that its command line names and prints the result.
using Finkit.ManicTime.Shared.AppSettings;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using UIAComWrapper;

var positional = args.Where(a => !a.Contains('=')).ToArray();
var named = args.Where(a => a.Contains('=')).Select(a => a.Split('=', 2)).ToDictionary(a => a[0], a => a[1], StringComparer.OrdinalIgnoreCase);
string Setting(string name) => named.TryGetValue(name, out var value) ? value : Environment.GetEnvironmentVariable(name);

var settings = new GlobalAppSettings();
foreach (var (name, key) in new[] { ("DataDir", GlobalAppSettings.DataDirName), ("DayStartShift", GlobalAppSettings.DayStartShiftName), ("JumpListRecentItems", "trackerAppTitleSources.jumpListRecentItems") })
    if (Setting(name) is { } value) settings.Set(key, value);

if (positional.Length == 0)
{
    Console.Error.WriteLine("usage: document <process name> <window title> [Name=value ...]");
    return 2;
}

using var host = PluginHost.Start(settings);
switch (positional[0])
{
    case "document" when positional.Length >= 3:
        Document(positional[1], positional[2], 1);
        // Further windows, one a line (process name, a tab, window title), as the host asks again and again.
        for (var next = 2; Console.IsInputRedirected && Console.ReadLine() is { } line; next++)
        {
            var window = line.Split('\t', 2);
            if (window.Length == 2) Document(window[0], window[1], next);
        }
        return 0;
    default:
        Console.Error.WriteLine($"unknown command or missing arguments: {string.Join(' ', positional)}");
        return 2;
}

void Document(string processName, string windowTitle, nint window)
{
    var application = new ApplicationInfo
    {
        ProcessName = processName,
        WindowTitle = windowTitle,
        ProcessId = int.TryParse(Setting("ProcessId"), out var id) ? id : Environment.ProcessId,
        ProductMajorPart = int.TryParse(Setting("ProductMajorPart"), out var major) ? major : null,
        WindowHandle = nint.TryParse(Setting("WindowHandle"), out var handle) ? handle : window
    };
    // The window's automation tree, for the retrievers that read it.
    if (Setting("AutomationTree") is { } tree)
        AutomationElement.SetWindow(application.WindowHandle, AutomationElement.Parse(File.ReadAllText(tree)));
    Console.WriteLine($"{processName}\t{windowTitle}");
    foreach (var retreiver in host.DocumentRetreivers)
        Console.WriteLine($"  {retreiver.GetType().Name}: {Answer(() => Describe(retreiver.GetDocument(application)))}");
    var process = new ActiveProcess { ProcessName = processName, ProductMajorPart = application.ProductMajorPart };
    foreach (var provider in host.StatusProviders)
        Console.WriteLine($"  {provider.GetType().Name}: {Answer(() => provider.GetApplicationStatus(process, application.WindowHandle)?.ToString() ?? "no status")}");
}

static string Describe(DocumentInfo document) =>
    document == null ? "no document" : $"group \"{document.DocumentGroupName}\", name \"{document.DocumentName}\", type \"{document.DocumentType}\"";

static string Answer(Func<string> ask)
{
    try { return ask(); }
    catch (Exception e) { return $"stopped: {e.GetType().Name}: {e.Message}"; }
}
