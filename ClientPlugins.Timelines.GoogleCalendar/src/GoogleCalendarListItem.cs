namespace ClientPlugins.Timelines.GoogleCalendar;

/// <summary>
/// A calendar that the wizard offers, ticked when the timeline shows it.
/// </summary>
public class GoogleCalendarListItem
{
    public string Id { get; set; }
    public string Name { get; set; }
    public bool IsChecked { get; set; }
}
