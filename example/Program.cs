// The start: does the host's part and no more. It loads every plug-in as the host does, then runs
// the one job that its command line names and prints the result.
using System.Text.Json;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using UIAComWrapper;

// Any argument containing "=" is taken as a setting, so a window title with "=" cannot be given
// positionally.
var positional = args.Where(a => !a.Contains('=')).ToArray();
// Split at the first "=" only, so values may contain "=". A name given twice makes ToDictionary
// throw.
var named = args.Where(a => a.Contains('=')).Select(a => a.Split('=', 2)).ToDictionary(a => a[0], a => a[1], StringComparer.OrdinalIgnoreCase);
// A named argument takes precedence over an environment variable of the same name.
string Setting(string name) => named.TryGetValue(name, out var value) ? value : Environment.GetEnvironmentVariable(name);

// Only these three settings reach the host. The others are read where they are used.
var settings = new GlobalAppSettings();
foreach (var (name, key) in new[] { ("DataDir", GlobalAppSettings.DataDirName), ("DayStartShift", GlobalAppSettings.DayStartShiftName), ("JumpListRecentItems", "trackerAppTitleSources.jumpListRecentItems") })
    if (Setting(name) is { } value) settings.Set(key, value);

if (positional.Length == 0)
{
    Console.Error.WriteLine("""
        usage: document <process name> <window title> [Name=value ...]
               dayview <type> <day> [Name=value ...]
               activities <type> <first day> <last day> [query] [Name=value ...]
               wizard <type> [Name=value ...]
        """);
    return 2;
}

using var host = PluginHost.Start(settings);
switch (positional[0])
{
    case "document" when positional.Length >= 3:
        // The first window gets handle 1 and each stdin line the next number, so each line is a
        // separate window in per-window caches. Setting WindowHandle makes them all share one
        // handle.
        Document(positional[1], positional[2], 1);
        // Further windows, one a line (process name, a tab, window title), as the host asks again and again.
        for (var next = 2; Console.IsInputRedirected && Console.ReadLine() is { } line; next++)
        {
            var window = line.Split('\t', 2);
            // Lines without a tab are skipped.
            if (window.Length == 2) Document(window[0], window[1], next);
        }
        return 0;
    case "dayview" when positional.Length >= 3:
        return DayView(CreateTimeline(positional[1]), DateTime.Parse(positional[2]));
    case "activities" when positional.Length >= 4:
        return Activities(CreateTimeline(positional[1]), DateTime.Parse(positional[2]), DateTime.Parse(positional[3]), positional.ElementAtOrDefault(4));
    case "wizard" when positional.Length >= 2:
        return Wizard(CreateTimeline(positional[1]));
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

// A timeline of the registered type (the part after the slash will do), with the settings given as
// Name=value: its own properties by name, anything else into its property bag. A password is kept
// protected, as the host keeps it.
Timeline CreateTimeline(string type)
{
    // Matches the full key or the part after "/". If several keys share that suffix, the first one
    // found is used.
    var typeName = host.Services.GetRequiredService<TimelineTypeRegistry>().TimelineFactories.Keys
        .FirstOrDefault(k => k.Equals(type, StringComparison.OrdinalIgnoreCase) || k.EndsWith("/" + type, StringComparison.OrdinalIgnoreCase))
        ?? throw new ArgumentException($"no timeline type {type}");
    var timeline = host.Services.GetRequiredService<ITimelineFactory>().Create(typeName, "");
    // Host settings are not applied to the timeline.
    var hostNames = new[] { "DataDir", "DayStartShift", "JumpListRecentItems", "ProcessId", "ProductMajorPart", "WindowHandle", "AutomationTree" };
    foreach (var (name, value) in named.Where(n => !hostNames.Contains(n.Key, StringComparer.OrdinalIgnoreCase)))
    {
        var property = timeline.GetType().GetProperty(name);
        if (property == null)
            timeline.Properties[name] = name == "Password" ? host.Services.GetRequiredService<IPE>().Encrypt(value) : value;
        else
            property.SetValue(timeline, value.StartsWith('[') || value.StartsWith('{')
                ? JsonSerializer.Deserialize(value, property.PropertyType)
                : Convert.ChangeType(value, property.PropertyType, System.Globalization.CultureInfo.InvariantCulture));
    }
    return timeline;
}

int DayView(Timeline timeline, DateTime day)
{
    // The day begins at midnight plus the configured day-start shift and spans 24 hours.
    var from = day.Date + settings.GetSnapshot().GetDayStartShift();
    var done = new TaskCompletionSource();
    host.Services.GetRequiredService<SourceTypeRegistry>().DayViewLoaders[timeline.SourceTypeName].BeginLoad(
        new Dictionary<Timeline, object> { [timeline] = null }, from, from.AddDays(1), (results, error) =>
        {
            foreach (var (loaded, result) in results)
            {
                Console.WriteLine($"{loaded.DisplayName}: {(error == null ? $"{result.Activities.Length} activities" : $"error: {Unwrap(error).Message}")}");
                foreach (var activity in result?.Activities ?? [])
                    Console.WriteLine(DescribeActivity(activity));
            }
            // TrySetResult tolerates a callback that arrives more than once.
            done.TrySetResult();
        });
    // Exit code 1 means the loader did not answer within two minutes.
    return done.Task.Wait(TimeSpan.FromMinutes(2)) ? 0 : 1;
}

int Activities(Timeline timeline, DateTime first, DateTime last, string query)
{
    var fetcher = host.Services.GetRequiredService<SourceTypeRegistry>().ActivityFetchers[timeline.SourceTypeName];
    try
    {
        // Days are passed as DateOnly day numbers. The last day is included by the fetcher's own
        // range rules.
        foreach (var activity in fetcher.Enumerate(timeline, DateOnly.FromDateTime(first).DayNumber, DateOnly.FromDateTime(last).DayNumber, query, DefaultNodeBehavior.None))
            Console.WriteLine(DescribeActivity(activity));
        return 0;
    }
    catch (Exception e)
    {
        Console.WriteLine($"{timeline.DisplayName}: error: {Unwrap(e).Message}");
        return 1;
    }
}

static string DescribeActivity(Activity a) =>
    $"  {a.StartTime:yyyy-MM-dd HH:mm} - {a.EndTime:yyyy-MM-dd HH:mm}  {a.DisplayName}  [{a.Group?.DisplayName}]{(a.IsActive ? "" : "  (inactive)")}";

// Unwraps nested AggregateExceptions down to the first non-aggregate inner exception.
static Exception Unwrap(Exception e) => e is AggregateException { InnerException: { } inner } ? Unwrap(inner) : e;

// The add / edit timeline wizard's page for an edited timeline, as far as it runs without WPF: it
// signs in with the key's stored token and lists the calendars, those of the timeline ticked.
int Wizard(Timeline timeline)
{
    var page = (WizardModel<TimelineEditorWizardState>)host.Services.GetRequiredService<SourceTypeRegistry>().AddTimelineViewModelFactories[timeline.SourceTypeName]();
    page.State.EditedTimeline = timeline;
    var done = new TaskCompletionSource();
    // Either the calendar list appearing or an error ends the wait.
    page.PropertyChanged += (_, e) => { if (e.PropertyName is "CalendarListVisible" or "Error") done.TrySetResult(); };
    // An async page reports its failures to the context it started on, as the dispatcher would show them.
    SynchronizationContext.SetSynchronizationContext(new FailureContext(e => { Console.WriteLine($"error: {Unwrap(e).Message}"); done.TrySetResult(); }));
    try
    {
        page.OnViewLoaded(false);
    }
    catch (Exception e)
    {
        Console.WriteLine($"error: {Unwrap(e).Message}");
        return 1;
    }
    // A timeout is not treated as failure. Whatever calendars are loaded by then are listed.
    done.Task.Wait(TimeSpan.FromMinutes(2));
    // Read by reflection because the page type is known only at run time. A missing property lists
    // nothing.
    foreach (var calendar in page.GetType().GetProperty("CalendarList")?.GetValue(page) as IEnumerable<object> ?? [])
    {
        string Value(string name) => calendar.GetType().GetProperty(name)?.GetValue(calendar)?.ToString();
        Console.WriteLine($"  [{(Value("IsChecked") == "True" ? "x" : " ")}] {Value("Name")} ({Value("Id")})");
    }
    return 0;
}

class FailureContext(Action<Exception> onFailure) : SynchronizationContext
{
    /// <summary>
    /// Each post runs on the thread pool. An exception goes to onFailure instead of ending the
    /// process.
    /// </summary>
    public override void Post(SendOrPostCallback callback, object state) => ThreadPool.QueueUserWorkItem(_ =>
    {
        try { callback(state); }
        catch (Exception e) { onFailure(e); }
    });
}
