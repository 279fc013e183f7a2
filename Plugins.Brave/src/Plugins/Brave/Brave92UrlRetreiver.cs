using System;
using Finkit.ManicTime.Shared;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.Common;
using UIAComWrapper;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.Brave;

/// <summary>
/// Uses the four-pane layout without the extra pane under the toolbar.
/// </summary>
[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.Cache, CallOrder = 3)]
public class Brave92UrlRetreiver : IDocumentRetreiver
{
    private readonly ILogger<Brave92UrlRetreiver> _logger;
    private readonly Brave92Automation _brave92Automation;

    public Brave92UrlRetreiver(ILoggerFactory loggerFactory)
    {
        _logger = loggerFactory.CreateLogger<Brave92UrlRetreiver>();
        _brave92Automation = new Brave92Automation(loggerFactory);
    }

    /// <summary>
    /// Returns null when the version gate rejects the window or automation throws. Errors are
    /// logged through the injected logger.
    /// </summary>
    public ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking.DocumentInfo GetDocument(ApplicationInfo application)
    {
        if (!testStartupInfo(application.ProcessName, application.ProductMajorPart, application.WindowTitle))
        {
            return null;
        }

        try
        {
            return _brave92Automation.GetDocumentFromProcess(application.WindowHandle);
        }
        catch (Exception e)
        {
            _logger.LogError(e, ResourceStrings.GetString(34364));
        }

        return null;
    }

    /// <summary>
    /// The lower bound is inclusive and the upper bound is exclusive. A null version never passes.
    /// </summary>
    private static bool testStartupInfo(string pName, int? pMajor, string title)
    {
        if (!BrowserHelpers.IsBrowserProcess(pName))
        {
            return false;
        }

        if (pMajor != null && pMajor >= ConstantValues.ca(17) && pMajor < ConstantValues.ca(11))
        {
            return true;
        }

        return false;
    }
}
