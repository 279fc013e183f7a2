using System;
using System.Linq;
using UIAComWrapper;

namespace Plugins.Common;

/// <summary>
/// Small helpers that the browser retrievers share.
/// </summary>
public static class BrowserHelpers
{
    /// <summary>
    /// Whether the process is this browser's.
    /// </summary>
    public static bool IsBrowserProcess(string processName) => "brave".Equals(processName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The address that the address bar's text names, or null. A bare host, as the bar shows it,
    /// gets a scheme.
    /// </summary>
    public static Uri ParseAddress(string addressText)
    {
        if (string.IsNullOrWhiteSpace(addressText))
        {
            return null;
        }

        string address = addressText.Trim();
        if (!address.Contains("://"))
        {
            address = "https://" + address;
        }

        return Uri.TryCreate(address, UriKind.Absolute, out Uri uri) && uri.Host.Length > 0 ? uri : null;
    }

    /// <summary>
    /// The title of the window's tab, which the window's title starts with, or null.
    /// </summary>
    public static string GetTabTitle(IntPtr windowHandle)
    {
        AutomationElement window = AutomationElement.FromHandle(windowHandle);
        string name = window == null ? null : FirstTab(window)?.Current.Name;
        return string.IsNullOrEmpty(name) ? null : name;
    }

    private static AutomationElement FirstTab(AutomationElement element) =>
        element.Current.ControlType == ControlType.TabItem
            ? element
            : element.Children.Select(FirstTab).FirstOrDefault(tab => tab != null);
}
