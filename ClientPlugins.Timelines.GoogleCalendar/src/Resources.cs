namespace ClientPlugins.Timelines.GoogleCalendar;

/// <summary>
/// Translation keys of the part's texts.
/// </summary>
internal static class Resources
{
    public const string TIMELINE_NAME = "Timelines_GoogleCalendar_Name";
    public const string DEFAULT_TIMELINE_NAME = "Timelines_GoogleCalendar_DefaultName";
}
