namespace Plugins.CustomTitle;

/// <summary>
/// Texts shipped with the plug-in.
/// </summary>
internal static class Resource
{
    /// <summary>
    /// The rules file written where none is: comment lines that name the tab-separated columns,
    /// and no rules.
    /// </summary>
    public static readonly string DefaultText = string.Join(Environment.NewLine,
        "; Custom title rules, one a line, columns separated by tabs:",
        "; 1 process name, 2 title pattern, 3 and 4 not used, 5 document pattern, 6 not used,",
        "; 7 document replacement, 8 title replacement.",
        "; The group is the title replacement applied to the title, else the title pattern's first",
        "; non-empty capture; the document name likewise from columns 5 and 7, else the group.",
        "");
}
