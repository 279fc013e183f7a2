using System;
using Finkit.ManicTime.Shared;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Plugins.Common;
using UIAComWrapper;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.Brave;

/// <summary>
/// Layout probe and URL reader for four panes, then toolbar, group and edit.
/// </summary>
public class Brave92Automation : IAutomationDocumentRetreiver
{
    private readonly AutomationPath pathWalker;
    private readonly ILogger<Brave92Automation> _logger;

    public Brave92Automation(ILoggerFactory loggerFactory)
    {
        _logger = loggerFactory.CreateLogger<Brave92Automation>();
        pathWalker = new(new[]
        {
            // basic path: pane / pane / pane / pane / toolbar / group / edit
            new AutomationNodeRule(ControlType.Pane, null),
            new AutomationNodeRule(ControlType.Pane, null),
            new AutomationNodeRule(ControlType.Pane, null),
            new AutomationNodeRule(ControlType.Pane, null),
            new AutomationNodeRule(ControlType.ToolBar, null),
            new AutomationNodeRule(ControlType.Group, null),
            new AutomationNodeRule(ControlType.Edit, null)
        }, _logger, true);
    }

    public bool TestRules(IntPtr windowHandle)
    {
        _logger.LogDebug(ResourceStrings.GetString(34335));
        return pathWalker.TestPath(windowHandle);
    }

    /// <summary>
    /// A null or unparsable address bar value gives null, and no partial document is built.
    /// </summary>
    public ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking.DocumentInfo GetDocumentFromProcess(IntPtr windowHandle)
    {
        var url = BrowserHelpers.ParseAddress(pathWalker.GetTextValue(windowHandle));

        if (url != null)
        {
            return new ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking.DocumentInfo
            {
                DocumentGroupName = url.Host,
                DocumentName = url.ToString(),
                DocumentType = ResourceStrings.GetString(34294)
            };
        }

        return null;
    }
}
