using System;
using System.Text.RegularExpressions;
using Finkit.ManicTime.Shared;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.Logging;
using UIAComWrapper;
using Plugins.Common;

namespace Plugins.Brave;

/// <summary>
/// Decides between the active and private status for supported browser windows. Unsupported
/// processes get null, so other providers can answer instead.
/// </summary>
[ApplicationStatusProvider(ApplicationStatusCacheOption = ApplicationStatusCacheOption.Inherit)]
public class Brave70ApplicationStatusProvider : IApplicationStatusProvider
{
    private readonly ILogger<Brave70ApplicationStatusProvider> _logger;
    private readonly Brave70RussianClientAutomation _brave70RussianClientAutomation;

    public Brave70ApplicationStatusProvider(ILoggerFactory loggerFactory)
    {
        _logger = loggerFactory.CreateLogger<Brave70ApplicationStatusProvider>();
        _brave70RussianClientAutomation = new Brave70RussianClientAutomation(loggerFactory);
    }

    /// <summary>
    /// A window with no automation element, or an empty title, is never reported as private.
    /// </summary>
    private bool GetStatusForWindowUsingAutomation(IntPtr activeWindowHandle)
    {
        var windowElement = AutomationElement.FromHandle(activeWindowHandle);
        if (windowElement is null || string.IsNullOrEmpty(windowElement.Current.Name))
        {
            return false;
        }

        // Title parsing failures are logged and treated as not private, so a malformed title
        // cannot break status tracking.
        try
        {
            return testTitleDigest(activeWindowHandle, windowElement.Current.Name);
        }
        catch (Exception e)
        {
            _logger.LogError(e, ResourceStrings.GetString(34464));
        }

        return false;
    }

    public ApplicationStatus? GetApplicationStatus(ActiveProcess process, IntPtr windowHandle)
    {
        // Null here, rather than Active, means this provider makes no claim about other browsers
        // or older versions.
        if (!testStartupInfo(process.ProcessName, process.ProductMajorPart))
        {
            return null;
        }

        return GetStatusForWindowUsingAutomation(windowHandle) ? ApplicationStatus.Private : ApplicationStatus.Active;
    }

    /// <summary>
    /// Strips the window-specific prefix from the title before matching. Without a prefix the
    /// suffix test runs on the whole title.
    /// </summary>
    private bool testTitleDigest(IntPtr activeWindowHandle, string name)
    {
        var prefix = BrowserHelpers.GetTabTitle(activeWindowHandle);
        // With no prefix the title cannot be interpreted, so the window counts as not private.
        if (prefix == null) return false;
        if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) 
            return name.EndsWith(ResourceStrings.GetString(34440), StringComparison.OrdinalIgnoreCase);
        var nameWithoutPrefix = name.Substring(prefix.Length).Trim();

        // The layout with the named button decides which title form applies: a suffix check or a
        // pattern check on the stripped title.
        if (useUrlAutomation(activeWindowHandle))
            return nameWithoutPrefix.EndsWith(ResourceStrings.GetString(34440), StringComparison.OrdinalIgnoreCase);
        // nameWithoutPrefix is non-empty whenever the pattern matches a non-empty string, which is
        // what makes indexing [0] possible. A match is reported as private unless the title starts
        // with one of the two excluded characters.
        if (Regex.IsMatch(nameWithoutPrefix, ResourceStrings.GetString(34403)))
            return !nameWithoutPrefix[0].IsAnyOf(new[] { (char)ConstantValues.ca(14), (char)ConstantValues.ca(15) });
        return false;
    }

    /// <summary>
    /// Both the process name and a known major version are required. A null version is always
    /// rejected.
    /// </summary>
    private static bool testStartupInfo(string pName, int? pMajor)
    {
        if (!BrowserHelpers.IsBrowserProcess(pName))
        {
            return false;
        }

        if (pMajor != null && pMajor >= ConstantValues.ca(8))
        {
            return true;
        }

        return false;
    }

    private bool useUrlAutomation(IntPtr activeWindowHandle)
    {
        return _brave70RussianClientAutomation.TestRules(activeWindowHandle);
    }

    /// <summary>
    /// Nested layout probe: a match means the window shows a button with a specific name under
    /// three panes.
    /// </summary>
    public class Brave70RussianClientAutomation
    {
        private readonly AutomationPath pathWalker;
        private readonly ILogger<Brave70RussianClientAutomation> _logger;

        public Brave70RussianClientAutomation(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger<Brave70RussianClientAutomation>();
            // basic path: pane / pane / pane / button
            pathWalker = new(new[]
                {
                    new AutomationNodeRule(ControlType.Pane, null),
                    new AutomationNodeRule(ControlType.Pane, null),
                    new AutomationNodeRule(ControlType.Pane, null),
                    new AutomationNodeRule(ControlType.Button, element => element.Current.Name == ResourceStrings.GetString(34369))
                }, _logger, true);
        }

        public bool TestRules(IntPtr windowHandle)
        {
            _logger.LogDebug(ResourceStrings.GetString(34411));
            return pathWalker.TestPath(windowHandle);
        }
    }
}
