/*
 * Maps a tracked window to a document by matching its process name and window title against
 * tab-separated rules read from a local and a common rules file. Rules are parsed lazily on the
 * first GetDocument call and kept until the watcher on the local file reports a change, which
 * clears them under the same lock that GetDocument and Dispose take. For each rule whose process
 * name matches, a title pattern yields the document group and an optional document pattern yields
 * the document name. When the jump-list retriever is enabled, a recent file path can replace the
 * name, and results are stored in a recent file cache.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle;

[DocumentRetreiver(
    DocumentCacheOption = DocumentCacheOption.CacheAllForWindowId,
    CallOrder = 11
)]
public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
{
    #region instance fields

    private readonly string commonRulesDir;
    private readonly string localRulesDir;

    private readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;
    private readonly object lockObj = new();
    private readonly RecentFileCache recentFileCache;

    private CustomTitleFileWatcher customTitleFileWatcher;

    /// <summary>
    /// Stays null until the property below first runs; that first read is also what starts the file
    /// watcher.
    /// </summary>
    private string customTitleRulesFilePath;

    private string commonCustomTitleRulesFilePath;


    #endregion

    #region instance properties

    private string CustomTitleRulesFilePath
    {
        get
        {
            // AddWatcher reads this property again, but the field is already set by then, so it
            // does not recurse or create a second watcher.
            if (customTitleRulesFilePath == null)
            {
                customTitleRulesFilePath = GetLocalRulesFilePath();
                AddWatcher();
            }

            return customTitleRulesFilePath;
        }
    }

    private string CommonCustomTitleRulesFilePath =>
        commonCustomTitleRulesFilePath ?? (commonCustomTitleRulesFilePath = GetCommonRulesFilePath());

    /// <summary>
    /// TitleRule does not override Equals, so Union compares by reference and keeps every parsed
    /// rule. Local rules come before common ones, and because GetDocument returns on the first
    /// usable rule, a local rule wins over a common rule for the same title.
    /// </summary>
    private TitleRule[] CustomTitleRules =>
        customTitleRules ?? (customTitleRules = ParseCustomTitleRules(CustomTitleRulesFilePath)
            .Union(ParseCustomTitleRules(CommonCustomTitleRulesFilePath)).ToArray());

    /// <summary>
    /// Null means the rules are reparsed on the next access; the watcher handler resets it.
    /// </summary>
    private TitleRule[] customTitleRules;

    #endregion

    #region instance methods

    /// <summary>
    /// Builds the path of the file containing the common title rules document retriever settings
    /// </summary>
    /// <returns>the build path</returns>
    public string GetCommonRulesFilePath() => Path.Combine(commonRulesDir, "CustomTitleRules.txt");

    /// <summary>
    /// Builds the path of the file containing the local title rules document retriever settings
    /// </summary>
    /// <returns>the build path</returns>
    public string GetLocalRulesFilePath() => Path.Combine(localRulesDir, "CustomTitleRules.txt");

    /// <summary>
    /// Initializes the document retriever
    /// </summary>
    public CustomTitleRetreiver(string commonRulesDir, string localRulesDir,
        JumpListRecentFileRetriever jumpListRecentFileRetriever)
    {
        this.commonRulesDir = commonRulesDir;
        this.localRulesDir = localRulesDir;
        this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;
        recentFileCache = new RecentFileCache();
    }

    /// <summary>
    /// Retrieves the document
    /// </summary>
    /// <param name="application">application and process info of the tracked process</param>
    /// <returns>document info</returns>
    public DocumentInfo GetDocument(ApplicationInfo application)
    {
        lock (lockObj)
        {
            TitleRule[] rules = CustomTitleRules;

            if (rules == null)
            {
                return null;
            }

            // A cache hit returns before any regex work for this window.
            DocumentInfo cachedDocument = recentFileCache.GetOrClearFromCache(application);
            if (cachedDocument != null)
            {
                return cachedDocument;
            }

            // Rules are tried in file order, with process names compared case-insensitively; the
            // first rule that yields a non-empty group decides the result.
            foreach (TitleRule rule in rules.Where(x =>
                         string.Equals(application.ProcessName, x.ProcessName,
                             StringComparison.CurrentCultureIgnoreCase)))
            {
                string documentGroup = "";
                string documentName = "";

                // With a replacement, the whole title is rewritten: title "a.txt - Notepad",
                // pattern "(.*) - (Notepad)", replacement "$2: $1" gives group "Notepad: a.txt".
                // Without one, the first non-empty capture group is used, so the same pattern
                // gives "a.txt".
                if (rule.TitleReplacement != null)
                {
                    if (!TryMatchRule(application.WindowTitle, rule.TitlePattern, rule.TitleReplacement,
                            out documentGroup))
                    {
                        continue;
                    }
                }
                else
                {
                    Match groupMatch = Regex.Match(application.WindowTitle, rule.TitlePattern);
                    if (groupMatch.Success && groupMatch.Groups.Count >= 2)
                    {
                        for (int i = 1; i < groupMatch.Groups.Count; i++)
                        {
                            documentGroup = groupMatch.Groups[i].ToString().Trim();
                            if (!string.IsNullOrEmpty(documentGroup))
                            {
                                break;
                            }
                        }
                    }
                }

                // With no document pattern, the name repeats the group.
                if (rule.DocumentPattern == null)
                {
                    documentName = documentGroup;
                }
                else if (rule.DocumentReplacement != null)
                {
                    // A document replacement that does not match skips the whole rule, even when
                    // the title pattern produced a group.
                    if (!TryMatchRule(application.WindowTitle, rule.DocumentPattern, rule.DocumentReplacement,
                            out documentName))
                    {
                        continue;
                    }
                }
                else
                {
                    Match nameMatch = Regex.Match(application.WindowTitle, rule.DocumentPattern);
                    if (nameMatch.Success && nameMatch.Groups.Count >= 2)
                    {
                        for (int i = 1; i < nameMatch.Groups.Count; i++)
                        {
                            documentName = nameMatch.Groups[i].ToString().Trim();
                            if (!string.IsNullOrEmpty(documentName))
                            {
                                break;
                            }
                        }
                    }
                }

                // An empty group drops the rule, but an empty document name is accepted.
                if (string.IsNullOrEmpty(documentGroup))
                {
                    continue;
                }

                if (jumpListRecentFileRetriever.IsEnabled)
                {
                    (string recentFilePath, bool cacheable) = jumpListRecentFileRetriever.GetRecentFilePathDocument(
                        documentGroup, application.ProcessId.Value);

                    // A recent file path from the jump list takes precedence over the name taken
                    // from the title.
                    DocumentInfo result = new()
                    {
                        DocumentGroupName = documentGroup,
                        DocumentName = recentFilePath ?? documentName,
                        DocumentType = "Plugins.CustomTitle"
                    };

                    // A cacheable result is stored when a path was found, or when the retry check
                    // returns true; otherwise it is returned uncached, so the next call looks up
                    // the jump list again.
                    if (cacheable)
                    {
                        if (recentFilePath != null || recentFileCache.CheckJumpListFileRetryExceeded(true))
                        {
                            recentFileCache.Cache(application, result);
                        }
                    }

                    return result;
                }
                else
                {
                    // Without the jump list, every successful match is cached.
                    DocumentInfo result = new()
                    {
                        DocumentGroupName = documentGroup,
                        DocumentName = documentName,
                        DocumentType = "Plugins.CustomTitle"
                    };
                    recentFileCache.Cache(application, result);
                    return result;
                }
            }
        }

        // Reached when the process name matches no rule, or when every matching rule is skipped.
        return null;
    }

    /// <summary>
    /// Matches are counted in the evaluator because Regex.Replace returns the input unchanged when
    /// nothing matches, so the output alone cannot show failure. Every match is replaced, and
    /// unmatched text is kept around the replacements.
    /// </summary>
    private bool TryMatchRule(string input, string pattern, string replacePattern, out string output)
    {
        int matchCount = 0;
        output = Regex.Replace(input, pattern, x =>
        {
            matchCount++;
            return x.Result(replacePattern);
        });

        return matchCount > 0;
    }

    /// <summary>
    /// Dispose
    /// </summary>
    public void Dispose()
    {
        // Takes the lock so that stopping the watcher cannot interleave with GetDocument creating
        // one.
        lock (lockObj)
        {
            RemoveWatcher();
        }
    }

    #endregion

    #region private methods

    private void AddWatcher()
    {
        try
        {
            // Removing first keeps at most one watcher with one subscribed handler. A failure is
            // only logged, and the retriever then runs without reloading on file changes.
            RemoveWatcher();

            customTitleFileWatcher = new CustomTitleFileWatcher(CustomTitleRulesFilePath);
            customTitleFileWatcher.Changed += CustomTitleFileWatcherChanged;
            customTitleFileWatcher.Start();
        }
        catch (Exception exception)
        {
            ApplicationLog.WriteError(exception);
        }
    }

    private void RemoveWatcher()
    {
        if (customTitleFileWatcher != null)
        {
            customTitleFileWatcher.Stop();
            customTitleFileWatcher.Changed -= CustomTitleFileWatcherChanged;
            customTitleFileWatcher = null;
        }
    }

    private void CustomTitleFileWatcherChanged(object sender, EventArgs e)
    {
        lock (lockObj)
        {
            // Only the local file is watched, yet clearing this field makes the next call reparse
            // both files.
            customTitleRules = null;
        }
    }

    private static TitleRule[] ParseCustomTitleRules(string filePath)
    {
        try
        {
            string data = "";
            // A missing file leaves data empty, which produces an empty rule array.
            IOHelper.PerformIOActionWithRetry(() =>
            {
                if (File.Exists(filePath))
                {
                    data = File.ReadAllText(filePath, System.Text.Encoding.UTF8);
                }
            });

            // Lines starting with ';' are ignored, and a line needs a tab after its first
            // character, which guarantees that x[1] exists. Columns: 0 process, 1 title pattern, 4
            // document pattern, 6 document replacement, 7 title replacement; columns 2, 3 and 5
            // are not read. Example: "notepad\t(.*) - Notepad" gives a rule with only a title
            // pattern.
            return data.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                .Where(x => !x.StartsWith(";") && x.IndexOfAny(new[] { '\t' }) > 0)
                .Select(x => x.Split('\t'))
                .Select(x => new TitleRule()
                {
                    ProcessName = x[0].Trim(),
                    TitlePattern = x[1].Trim(),
                    DocumentPattern = GetPartOrNull(x, 4),
                    TitleReplacement = GetPartOrNull(x, 7),
                    DocumentReplacement = GetPartOrNull(x, 6),
                })
                .ToArray();
        }
        catch (Exception exception)
        {
            // A read or parse error yields no rules from this file, while the other file still
            // contributes its rules.
            ApplicationLog.WriteError(exception);
            return new TitleRule[0];
        }
    }

    /// <summary>
    /// Missing, null or whitespace-only columns become null, so GetDocument's null checks treat
    /// them as absent: for "a\tb\t\t\t  ", index 4 gives null.
    /// </summary>
    internal static string GetPartOrNull(string[] array, int index)
    {
        if (array.Length <= index)
        {
            return null;
        }

        string result = array[index]?.Trim();
        if (result == null || string.IsNullOrEmpty(result))
        {
            return null;
        }

        return result;
    }

    private class TitleRule
    {
        public string ProcessName { get; set; }
        public string TitlePattern { get; set; }
        public string DocumentPattern { get; set; }
        public string TitleReplacement { get; set; }
        public string DocumentReplacement { get; set; }
    }

    #endregion
}
