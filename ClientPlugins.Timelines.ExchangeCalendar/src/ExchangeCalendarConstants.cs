namespace ClientPlugins.Timelines.ExchangeCalendar;

/// <summary>
/// The part's source type, and the keys under which a timeline keeps its mail-server user name
/// and (protected) password.
/// </summary>
public static class ExchangeCalendarConstants
{
    public const string SourceTypeName = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
    public const string UsernameKeyName = "UserName";
    public const string PasswordKeyName = "Password";
}
