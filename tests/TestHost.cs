using Finkit.ManicTime.Shared.AppSettings;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>Starts the plug-ins as the host does, with a data folder of the test's own.</summary>
internal static class TestHost
{
    /// <summary>
    /// Each start gets a fresh temporary data folder, so tests never share stored tokens or files.
    /// </summary>
    public static PluginHost Start(params (string Name, string Value)[] values)
    {
        var settings = new GlobalAppSettings();
        settings.Set(GlobalAppSettings.DataDirName, Directory.CreateTempSubdirectory().FullName);
        // Extra values are set after the data folder, so a value passed with DataDirName replaces
        // it.
        foreach (var (name, value) in values)
            settings.Set(name, value);
        return PluginHost.Start(settings);
    }

    /// <summary>
    /// Single() needs exactly one retriever of type T. The window facts are filled in so a
    /// retriever can test its process name and title.
    /// </summary>
    public static DocumentInfo Ask<T>(this PluginHost host, string processName, string windowTitle, int? majorVersion = null) =>
        host.DocumentRetreivers.OfType<T>().Cast<IDocumentRetreiver>().Single().GetDocument(new ApplicationInfo
        {
            ProcessName = processName,
            WindowTitle = windowTitle,
            ProcessId = Environment.ProcessId,
            ProductMajorPart = majorVersion,
            WindowHandle = 1
        });
}
