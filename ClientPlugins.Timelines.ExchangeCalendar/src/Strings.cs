namespace ClientPlugins.Timelines.ExchangeCalendar;

/// <summary>
/// The part's texts.
/// </summary>
internal static class Strings
{
    /// <summary>
    /// These constants hold fixed English text. The wizard's titles come from Translation.Current
    /// instead.
    /// </summary>
    public const string ManicTimePluginExchangeCalendarName = "Exchange calendar";
    public const string SourceNameEditor = "Exchange / Office 365 calendar";
    public const string ExchangeCalendarCollectionDescription = "Shows the meetings of an Exchange or Office 365 calendar.";
    public const string SourceName = "Exchange calendar";
    public const string ErrorTimezoneReceivingMessage = "Could not read the calendar: the timeline has neither a sign-in token nor mail-server credentials.";
}
