// Stand-in for Windows UI automation (UIAComWrapper): an element tree that the caller sets up for a
// window handle. Only the members that the plug-ins call, and the loading of a tree from text.
using System.Collections.Concurrent;

namespace UIAComWrapper
{
    public sealed class ControlType
    {
        public static readonly ControlType Window = new(nameof(Window));
        public static readonly ControlType Pane = new(nameof(Pane));
        public static readonly ControlType ToolBar = new(nameof(ToolBar));
        public static readonly ControlType Group = new(nameof(Group));
        public static readonly ControlType Edit = new(nameof(Edit));
        public static readonly ControlType Button = new(nameof(Button));
        public static readonly ControlType TabItem = new(nameof(TabItem));

        private static readonly ControlType[] All = [Window, Pane, ToolBar, Group, Edit, Button, TabItem];

        private ControlType(string programmaticName) => ProgrammaticName = programmaticName;

        public string ProgrammaticName { get; }

        public static ControlType Parse(string name) =>
            All.FirstOrDefault(t => t.ProgrammaticName.Equals(name, StringComparison.OrdinalIgnoreCase))
            ?? throw new FormatException($"unknown control type '{name}'");

        public override string ToString() => ProgrammaticName;
    }

    public readonly record struct AutomationElementInformation(ControlType ControlType, string Name);

    public sealed class AutomationElement
    {
        private static readonly ConcurrentDictionary<IntPtr, AutomationElement> Windows = new();

        public AutomationElement(ControlType controlType, string name = "", string value = null)
        {
            Current = new AutomationElementInformation(controlType, name);
            Value = value;
        }

        public AutomationElementInformation Current { get; }

        /// <summary>The text of the element's value pattern (an edit's text), or null.</summary>
        public string Value { get; }

        public List<AutomationElement> Children { get; } = new();

        /// <summary>The window's element, or null when no window has that handle.</summary>
        public static AutomationElement FromHandle(IntPtr hwnd) => Windows.TryGetValue(hwnd, out var element) ? element : null;

        public static void SetWindow(IntPtr hwnd, AutomationElement window) => Windows[hwnd] = window;

        /// <summary>
        /// Reads a tree from text: one element a line, two spaces of indent a level, then
        /// "ControlType | name | value" (name and value may be left out).
        /// </summary>
        public static AutomationElement Parse(string text)
        {
            var parents = new List<AutomationElement>();
            foreach (var line in text.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Trim().Length > 0))
            {
                var depth = (line.Length - line.TrimStart(' ').Length) / 2;
                var parts = line.Trim().Split(" | ");
                var element = new AutomationElement(ControlType.Parse(parts[0]), parts.ElementAtOrDefault(1) ?? "", parts.ElementAtOrDefault(2));
                if (depth > parents.Count || (depth == 0 && parents.Count > 0))
                    throw new FormatException($"bad indent: '{line}'");
                parents.RemoveRange(depth, parents.Count - depth);
                if (depth > 0)
                    parents[depth - 1].Children.Add(element);
                parents.Add(element);
            }

            return parents.FirstOrDefault();
        }
    }
}
