using System;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Plugins.Common;
using UIAComWrapper;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.Brave;

/// <summary>
/// Cached, with the same call order as the other URL retrievers. The version gates keep only one of
/// them active for a given browser.
/// </summary>
[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.Cache, CallOrder = 3)]
public class Brave89UrlRetreiver : IDocumentRetreiver
{
    private readonly Brave89Automation _brave89Automation;
    private readonly ILogger<Brave89UrlRetreiver> _logger;

    public Brave89UrlRetreiver(ILoggerFactory loggerFactory)
    {
        _logger = loggerFactory.CreateLogger<Brave89UrlRetreiver>();
        _brave89Automation = new Brave89Automation(loggerFactory);
    }

    /// <summary>
    /// Automation errors are logged and turned into null, so a failed lookup yields no document
    /// rather than an exception.
    /// </summary>
    public ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking.DocumentInfo GetDocument(ApplicationInfo application)
    {
        if (!testStartupInfo(application.ProcessName, application.ProductMajorPart, application.WindowTitle))
        {
            return null;
        }

        try
        {
            return _brave89Automation.GetDocumentFromProcess(application.WindowHandle);
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
        }

        return null;
    }

    /// <summary>
    /// The accepted version range has an inclusive lower bound and an exclusive upper bound, so
    /// adjacent retrievers do not overlap at the boundary. The title argument is not consulted.
    /// </summary>
    private static bool testStartupInfo(string pName, int? pMajor, string title)
    {
        if (!BrowserHelpers.IsBrowserProcess(pName))
        {
            return false;
        }

        if (pMajor != null && pMajor >= ConstantValues.ca(16) && pMajor < ConstantValues.ca(17))
        {
            return true;
        }

        return false;
    }
}

/// <summary>
/// Same retrieval as the newer layout, but with three panes before the toolbar and no pane between
/// the toolbar and the group.
/// </summary>
public class Brave89Automation : IAutomationDocumentRetreiver
{
    private readonly AutomationPath pathWalker;
    private readonly ILogger<Brave89Automation> _logger;

    public Brave89Automation(ILoggerFactory loggerFactory)
    {
        _logger = loggerFactory.CreateLogger<Brave89Automation>();
        pathWalker = new(new[]
        {
            // basic path: pane / pane / pane / toolbar / group / edit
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
        _logger.LogDebug(ResourceStrings.GetString(34384));
        return pathWalker.TestPath(windowHandle);
    }

    public ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking.DocumentInfo GetDocumentFromProcess(IntPtr windowHandle)
    {
        var url = BrowserHelpers.ParseAddress(pathWalker.GetTextValue(windowHandle));

        if (url != null)
        {
            return new ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking.DocumentInfo
            {
                DocumentGroupName = url.Host,
                DocumentName = url.ToString(),
                DocumentType = ResourceStrings.GetString(34351)
            };
        }

        return null;
    }
}
