using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using UIAComWrapper;

namespace Plugins.Common;

/// <summary>
/// Walks from a window's element down its children, one rule a level, in order. Every child that
/// matches a level is tried, so a sibling of the same type does not hide the path.
/// </summary>
public class AutomationPath(IReadOnlyList<AutomationNodeRule> rules, ILogger logger, bool logMismatch)
{
    public bool TestPath(IntPtr windowHandle) => FindLast(windowHandle) != null;

    /// <summary>
    /// The value of the element that the last rule matches, or null when the path does not match.
    /// </summary>
    public string GetTextValue(IntPtr windowHandle) => FindLast(windowHandle)?.Value;

    private AutomationElement FindLast(IntPtr windowHandle)
    {
        AutomationElement window = AutomationElement.FromHandle(windowHandle);
        int deepest = 0;
        AutomationElement found = window == null ? null : Find(window, 0, ref deepest);
        if (found == null && logMismatch)
        {
            logger.LogDebug("Automation path stops at level {Level} of {Levels}.", deepest + 1, rules.Count);
        }

        return found;
    }

    private AutomationElement Find(AutomationElement parent, int level, ref int deepest)
    {
        deepest = Math.Max(deepest, level);
        foreach (AutomationElement child in parent.Children)
        {
            if (!rules[level].Matches(child))
            {
                continue;
            }

            AutomationElement found = level == rules.Count - 1 ? child : Find(child, level + 1, ref deepest);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }
}
