using System;
using System.Collections.Generic;
using System.IO;
using Finkit.ManicTime.Shared.Logging;
using JumpList.Automatic;

namespace Plugins.CustomTitle;

/// <summary>
/// Finds the full path of a recent file by its name in the user's automatic jump lists. Each
/// parsed list is kept until its file changes.
/// </summary>
public class JumpListRecentFileRetriever
{
    private readonly object lockObj = new();
    private readonly Dictionary<string, AutomaticDestinationWithTimestamp> jumpLists = new();
    private volatile bool isEnabled;

    public bool IsEnabled => isEnabled;

    public void SetIsEnabled(bool enabled)
    {
        isEnabled = enabled;
    }

    /// <summary>
    /// The newest jump-list entry whose file name is the document group. Not cacheable when a
    /// jump-list file could not be read, since it may be being written.
    /// </summary>
    public (string recentFilePath, bool cacheable) GetRecentFilePathDocument(string documentGroup, int processId)
    {
        string jumpListDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft", "Windows", "Recent", "AutomaticDestinations");
        if (!Directory.Exists(jumpListDir))
        {
            return (null, true);
        }

        bool cacheable = true;
        DestListEntry newest = null;
        lock (lockObj)
        {
            foreach (string file in Directory.GetFiles(jumpListDir, "*.automaticDestinations-ms"))
            {
                try
                {
                    DateTime timestamp = File.GetLastWriteTimeUtc(file);
                    if (!jumpLists.TryGetValue(file, out AutomaticDestinationWithTimestamp jumpList) || jumpList.Timestamp != timestamp)
                    {
                        jumpList = new AutomaticDestinationWithTimestamp(new AutomaticDestination(file), timestamp);
                        jumpLists[file] = jumpList;
                    }

                    foreach (DestListEntry entry in jumpList.AutomaticDestination.DestListEntries)
                    {
                        string fileName = entry.Path.Substring(entry.Path.LastIndexOfAny(new[] { '\\', '/' }) + 1);
                        if (string.Equals(fileName, documentGroup, StringComparison.OrdinalIgnoreCase)
                            && (newest == null || entry.LastModified > newest.LastModified))
                        {
                            newest = entry;
                        }
                    }
                }
                catch (Exception exception)
                {
                    ApplicationLog.WriteError(exception);
                    cacheable = false;
                }
            }
        }

        return (newest?.Path, cacheable);
    }
}
