using System;
using UIAComWrapper;

namespace Plugins.Common;

/// <summary>
/// One level of an automation path: the element's control type and, when given, a test of the
/// element.
/// </summary>
public class AutomationNodeRule(ControlType controlType, Func<AutomationElement, bool> predicate)
{
    public bool Matches(AutomationElement element) =>
        element.Current.ControlType == controlType && (predicate == null || predicate(element));
}
