using System;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.Common;
using Microsoft.Extensions.Logging;

namespace Plugins.Brave;

/// <summary>
/// Uses the newest layout, with a pane between the toolbar and the group, for the versions from
/// where Brave92UrlRetreiver's range ends.
/// </summary>
[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.Cache, CallOrder = 3)]
public class Brave116UrlRetreiver : IDocumentRetreiver
{
    private readonly Brave116Automation _brave116Automation;

    public Brave116UrlRetreiver(ILoggerFactory loggerFactory)
    {
        _brave116Automation = new Brave116Automation(loggerFactory);
    }

    public ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking.DocumentInfo GetDocument(ApplicationInfo application)
    {
        if (!testStartupInfo(application.ProcessName, application.ProductMajorPart))
        {
            return null;
        }

        try
        {
            return _brave116Automation.GetDocumentFromProcess(application.WindowHandle);
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
        }

        return null;
    }

    /// <summary>
    /// The lower bound is inclusive and there is no upper bound. A null version never passes.
    /// </summary>
    private static bool testStartupInfo(string pName, int? pMajor)
    {
        return BrowserHelpers.IsBrowserProcess(pName) && pMajor != null && pMajor >= ConstantValues.ca(11);
    }
}
