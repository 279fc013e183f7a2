using System.Text;
using Finkit.ManicTime.Shared.AppSettings;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using OpenMcdf;
using Plugins.CustomTitle;

namespace Tests;

public class CustomTitleTests
{
    private const string JumpListSetting = "trackerAppTitleSources.jumpListRecentItems";

    private static string DataDir(PluginHost host) =>
        host.Services.GetRequiredService<GlobalAppSettings>().GetSnapshot().DataDir();

    private static string LocalRules(PluginHost host) =>
        host.Services.GetRequiredService<CustomTitleRetreiver>().GetLocalRulesFilePath();

    /// <summary>
    /// Each rule goes on its own line, and a line break follows the last one.
    /// </summary>
    private static PluginHost StartWithRules(params string[] rules)
    {
        var host = TestHost.Start();
        File.AppendAllText(LocalRules(host), string.Join(Environment.NewLine, rules) + Environment.NewLine);
        return host;
    }

    [Fact]
    public void StartUpMovesOldUserRulesWritesDefaultsAndAppliesTheJumpListSetting()
    {
        // A fresh data folder that holds only the rules file under its old name, with the jump
        // list setting on before the start.
        var dataDir = Directory.CreateTempSubdirectory().FullName;
        var oldRules = Path.Combine(dataDir, "CustomTitlePlugin-LocalRules.txt");
        File.WriteAllText(oldRules, "word\t(.*) - Word");
        var settings = new GlobalAppSettings();
        settings.Set(GlobalAppSettings.DataDirName, dataDir);
        settings.Set(JumpListSetting, "true");

        using var host = PluginHost.Start(settings);
        var jumpLists = host.Services.GetRequiredService<JumpListRecentFileRetriever>();

        // The old file is moved: it is gone, and its text is now the local rules.
        Assert.False(File.Exists(oldRules));
        Assert.Equal("word\t(.*) - Word", File.ReadAllText(LocalRules(host)));
        Assert.True(jumpLists.IsEnabled);
        // IsEnabled follows the setting after start-up too, not only at start.
        settings.Set(JumpListSetting, "false");
        Assert.False(jumpLists.IsEnabled);

        // An old file with only the default text is deleted, and the default file is written anew.
        File.Delete(LocalRules(host));
        using var defaults = TestHost.Start();
        var defaultText = File.ReadAllText(LocalRules(defaults));
        // The default text begins with ";", the comment mark that the first RuleBranches case
        // shows is skipped.
        Assert.StartsWith(";", defaultText);
        var oldDefaults = Path.Combine(DataDir(defaults), "CustomTitlePlugin-LocalRules.txt");
        File.WriteAllText(oldDefaults, defaultText);
        // The same settings, so the same data folder, where the old-named copy now matches the
        // defaults.
        using var again = PluginHost.Start(defaults.Services.GetRequiredService<GlobalAppSettings>());
        Assert.False(File.Exists(oldDefaults));
    }

    [Fact]
    public void DocumentComesFromTheFirstRuleThatYieldsAGroupAndIsCachedPerWindow()
    {
        // The first rule's pattern has no group, so the second rule answers. Its fifth tab field
        // is a pattern for the document name, applied to the title.
        using var host = StartWithRules(
            "word\tnothing here",
            "word\t(.*) - Word\t\t\t\\[(.*)\\]");
        // The process name is given as "WORD", and the rule's "word" still matches it.
        var document = host.Ask<CustomTitleRetreiver>("WORD", "report.docx - Word [final]");
        Assert.Equal("report.docx", document.DocumentGroupName);
        Assert.Equal("final", document.DocumentName);

        // The same window with the same title keeps its answer, even when the rules change.
        var commonRules = host.Services.GetRequiredService<CustomTitleRetreiver>().GetCommonRulesFilePath();
        // The eighth tab field is a fixed result, so a match of "^no (.*)" answers with "common".
        File.WriteAllText(commonRules, "word\t^no (.*)\t\t\t\t\t\tcommon");
        try
        {
            File.WriteAllText(LocalRules(host), "");
            // Gives the file watcher time to load the emptied local rules before the next asks.
            Thread.Sleep(500);
            Assert.Same(document, host.Ask<CustomTitleRetreiver>("WORD", "report.docx - Word [final]"));
            Assert.Equal("common", host.Ask<CustomTitleRetreiver>("word", "no dash").DocumentGroupName);
            // There is no rule for excel, so there is no document.
            Assert.Null(host.Ask<CustomTitleRetreiver>("excel", "report.docx - Word"));
        }
        finally
        {
            // Removed even when an assertion above fails.
            File.Delete(commonRules);
        }
    }

    [Fact]
    public void ChangedRulesFileChangesTheNextAnswer()
    {
        using var host = StartWithRules("word\t(.*) - Word");
        Assert.Equal("a.docx", host.Ask<CustomTitleRetreiver>("word", "a.docx - Word").DocumentGroupName);

        // A new title (b.docx) follows, so a cached answer for a.docx can't hide the reload.
        File.WriteAllText(LocalRules(host), "word\t(.*) - Word\t\t\t\t\t\tchanged" + Environment.NewLine);

        // The reload happens after the write rather than at once, so the test asks again every 100
        // ms for up to 10 s. The assertion after the loop reports the last answer.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        DocumentInfo document;
        do
        {
            Thread.Sleep(100);
            document = host.Ask<CustomTitleRetreiver>("word", "b.docx - Word");
        }
        while (document.DocumentGroupName != "changed" && DateTime.UtcNow < deadline);
        Assert.Equal("changed", document.DocumentGroupName);
    }

    [Fact]
    public void RecentFileFromTheJumpListsNamesTheDocument()
    {
        var appData = Directory.CreateTempSubdirectory().FullName;
        var jumpLists = Directory.CreateDirectory(Path.Combine(appData, "Microsoft", "Windows", "Recent", "AutomaticDestinations")).FullName;
        WriteJumpList(Path.Combine(jumpLists, "1b4dd67f29cb1962.automaticDestinations-ms"),
            (@"C:\old\report.docx", new DateTime(2026, 1, 1)),
            (@"C:\Users\me\report.docx", new DateTime(2026, 3, 1)),
            (@"C:\Users\me\other.docx", new DateTime(2026, 4, 1)));
        var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // On Unix, .NET takes the application data folder from XDG_CONFIG_HOME, so the Recent
        // folder above lies inside the temp folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
        try
        {
            using var host = StartWithRules("word\t(.*) - Word");
            host.Services.GetRequiredService<GlobalAppSettings>().Set(JumpListSetting, "true");

            var document = host.Ask<CustomTitleRetreiver>("word", "report.docx - Word");

            Assert.Equal("report.docx", document.DocumentGroupName);
            Assert.Equal(@"C:\Users\me\report.docx", document.DocumentName);
            // With no jump list entry, the name falls back to the text the rule took from the
            // title.
            Assert.Equal("missing.docx", host.Ask<CustomTitleRetreiver>("word", "missing.docx - Word").DocumentName);
        }
        finally
        {
            // Restored even on failure, because the variable applies to the whole test process.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
        }
    }

    [Theory]
    [InlineData("; word\t(.*) - Word", "a.docx - Word", null, null)]
    [InlineData("word", "a.docx - Word", null, null)]
    [InlineData("word\t(.*) - Word\t\t\tzzz\t\tdoc\t", "a.docx - Word", null, null)]
    [InlineData("word\t(b)?(.*) - Word", "a.docx - Word", "a.docx", "a.docx")]
    [InlineData("word\t(.*) - Word\t\t\t\t\t\t$1!", "a.docx - Word", "a.docx!", "a.docx!")]
    public void RuleBranches(string rule, string title, string group, string name)
    {
        using var host = StartWithRules(rule);

        var document = host.Ask<CustomTitleRetreiver>("word", title);

        Assert.Equal(group, document?.DocumentGroupName);
        Assert.Equal(name, document?.DocumentName);
    }

    /// <summary>Writes a compound file whose DestList stream holds the entries (version 4 layout).</summary>
    private static void WriteJumpList(string path, params (string Path, DateTime LastModified)[] entries)
    {
        using var destList = new MemoryStream();
        using var writer = new BinaryWriter(destList);
        writer.Write(4);
        writer.Write(entries.Length);
        writer.Write(new byte[24]);
        foreach (var entry in entries)
        {
            writer.Write(new byte[100]);
            writer.Write(entry.LastModified.ToFileTimeUtc());
            writer.Write(new byte[20]);
            // string.Length counts UTF-16 code units, the same units that Encoding.Unicode writes
            // at two bytes each.
            writer.Write((ushort)entry.Path.Length);
            writer.Write(Encoding.Unicode.GetBytes(entry.Path));
            writer.Write(0);
        }

        using var root = RootStorage.Create(path);
        using var stream = root.CreateStream("DestList");
        stream.Write(destList.ToArray());
    }
}
