using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Plugins.Brave;
using Plugins.Common;
using UIAComWrapper;

namespace Tests;

public class BraveTests
{
    /// <summary>
    /// The raw literal drops the common indent, so Window is at depth 0, and each further two
    /// spaces is one level down for Parse.
    /// </summary>
    private const string Tree = """
        Window | Example Domain - Brave
          Pane
            Pane | tabs
              TabItem | Example Domain
            Pane | main
              ToolBar
                Group
                  Edit | Address and search bar | example.com/page?q=1
        """;

    /// <summary>
    /// Every call replaces the tree under handle 7. The rules start below the window, and the
    /// predicate checks only the second Pane.
    /// </summary>
    private static string ValueAt(string tree, Func<AutomationElement, bool> predicate = null)
    {
        AutomationElement.SetWindow(7, AutomationElement.Parse(tree));
        var path = new AutomationPath(new[]
        {
            new AutomationNodeRule(ControlType.Pane, null),
            new AutomationNodeRule(ControlType.Pane, predicate),
            new AutomationNodeRule(ControlType.ToolBar, null),
            new AutomationNodeRule(ControlType.Group, null),
            new AutomationNodeRule(ControlType.Edit, null)
        }, NullLogger.Instance, true);
        // TestPath has to agree with whether GetTextValue finds a value, on both matching and
        // failing trees.
        Assert.Equal(path.GetTextValue(7) != null, path.TestPath(7));
        return path.GetTextValue(7);
    }

    [Fact]
    public void AutomationPathReadsTheEditDownAMatchingTreeOnly()
    {
        Assert.Equal("example.com/page?q=1", ValueAt(Tree));
        // The ToolBar line is removed, and Group and Edit move up one level, so the Edit is still
        // there but the path that needs a ToolBar finds nothing.
        Assert.Null(ValueAt(Tree.Replace("      ToolBar\n", "").Replace("  Group", "Group").Replace("  Edit", "Edit")));
        // No Pane on the second level is named "other", so the path fails there.
        Assert.Null(ValueAt(Tree, element => element.Current.Name == "other"));
        // This reads the tab title from the tree that the calls above left under handle 7.
        Assert.Equal("Example Domain", BrowserHelpers.GetTabTitle(7));
    }

    [Fact]
    public void AddressTextBecomesAUri()
    {
        Assert.Equal("https://example.com/a?b=1", BrowserHelpers.ParseAddress("https://example.com/a?b=1").ToString());
        Assert.Equal("example.com", BrowserHelpers.ParseAddress("example.com/page").Host);
        Assert.Null(BrowserHelpers.ParseAddress(""));
        Assert.Null(BrowserHelpers.ParseAddress("two words"));
    }

    [Fact]
    public void RegisteredRetrieversAndProviderAnswerNothingForAnotherBrowser()
    {
        using var host = TestHost.Start();
        AutomationElement.SetWindow(1, AutomationElement.Parse(Tree));
        // Handle 1 has the same tree, so every null answer below comes only from the process name.
        var browser = new ApplicationInfo { ProcessName = "chrome", WindowTitle = "Example Domain - Chrome", ProductMajorPart = 120, WindowHandle = 1 };
        // Filtered by namespace because the host also registers retrievers from the other
        // plug-ins.
        var braveRetreivers = host.DocumentRetreivers.Where(r => r.GetType().Namespace == "Plugins.Brave").ToList();
        var provider = Assert.IsType<Brave70ApplicationStatusProvider>(Assert.Single(host.StatusProviders));

        Assert.Equal(3, braveRetreivers.Count);
        Assert.All(braveRetreivers, r => Assert.Null(r.GetDocument(browser)));
        Assert.Null(provider.GetApplicationStatus(new ActiveProcess { ProcessName = "chrome", ProductMajorPart = 120 }, 1));

        // For the browser itself, the version ranges are hidden constants: the jobs end there.
        browser.ProcessName = "brave";
        Assert.All(braveRetreivers, r => Assert.Throws<NotSupportedException>(() => r.GetDocument(browser)));
    }
}
