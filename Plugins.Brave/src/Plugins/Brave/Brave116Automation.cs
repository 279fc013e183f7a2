using System;
using Finkit.ManicTime.Shared;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Plugins.Common;
using UIAComWrapper;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.Brave;

/// <summary>
/// Reads the address bar of a Chromium-style window through a fixed UI automation path and turns
/// its text into a document grouped by host.
/// </summary>
public class Brave116Automation : IAutomationDocumentRetreiver
{
    private readonly AutomationPath pathWalker;
    private readonly ILogger<Brave116Automation> _logger;

    public Brave116Automation(ILoggerFactory loggerFactory)
    {
        _logger = loggerFactory.CreateLogger<Brave116Automation>();
        // Each rule matches one level of the tree, in order, by control type only. A browser
        // layout that adds or drops a pane stops the path from matching.
        pathWalker = new(new[]
        {
            // basic path: pane / pane / pane / pane / toolbar / pane / group / edit
            new AutomationNodeRule(ControlType.Pane, null),
            new AutomationNodeRule(ControlType.Pane, null),
            new AutomationNodeRule(ControlType.Pane, null),
            new AutomationNodeRule(ControlType.Pane, null),
            new AutomationNodeRule(ControlType.ToolBar, null),
            new AutomationNodeRule(ControlType.Pane, null),
            new AutomationNodeRule(ControlType.Group, null),
            new AutomationNodeRule(ControlType.Edit, null)
        }, _logger, true);
    }

    /// <summary>
    /// Reports only whether the path resolves in this window. No text is read, so it can be used as
    /// a cheap layout check.
    /// </summary>
    public bool TestRules(IntPtr windowHandle)
    {
        _logger.LogDebug(ResourceStrings.GetString(34548));
        return pathWalker.TestPath(windowHandle);
    }

    /// <summary>
    /// Returns null when no text is read or the text does not yield a URL. Callers must treat null
    /// as "no document".
    /// </summary>
    public ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking.DocumentInfo GetDocumentFromProcess(IntPtr windowHandle)
    {
        var url = BrowserHelpers.ParseAddress(pathWalker.GetTextValue(windowHandle));

        if (url != null)
        {
            // Grouping by host puts every page of one site into a single group, while the full URL
            // stays the document name.
            return new ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking.DocumentInfo
            {
                DocumentGroupName = url.Host,
                DocumentName = url.ToString(),
                DocumentType = ResourceStrings.GetString(34515)
            };
        }

        return null;
    }
}
