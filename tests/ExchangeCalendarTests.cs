using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Microsoft.Extensions.DependencyInjection;

namespace Tests;

public class ExchangeCalendarTests
{
    private const string Type = ExchangeCalendarLoaderPluginConstants.TimelineTypeName;

    /// <summary>
    /// Builds a timeline whose sign-in token is still valid, so the loader can use it without
    /// renewing it first.
    /// </summary>
    private static ExchangeCalendarTimeline WithToken(ManicTime.PluginHost host)
    {
        var timeline = (ExchangeCalendarTimeline)host.Create(Type);
        timeline.AccessToken = "graph-token";
        // The expiry is stored as a round-trip ("o") string. An hour ahead keeps the token from
        // counting as expired while the test runs.
        timeline.ValidUntilUtc = DateTimeOffset.UtcNow.AddHours(1).ToString("o");
        return timeline;
    }

    [Fact]
    public void PluginRegistersItsTypeFactoriesLoaderFetcherAndWizard()
    {
        using var host = Calendars.Start();
        var timelines = host.Services.GetRequiredService<TimelineTypeRegistry>();
        var sources = host.Services.GetRequiredService<SourceTypeRegistry>();

        Assert.True(timelines.TimelineTypes[Type].AllowMultipleInstances);
        Assert.IsType<ExchangeCalendarTimeline>(timelines.TimelineFactories[Type]());
        Assert.IsType<ExchangeCalendarDayViewLoader>(sources.DayViewLoaders[Type]);
        Assert.IsType<ExchangeCalendarActivityFetcher>(sources.ActivityFetchers[Type]);
        Assert.Equal(Finkit.ManicTime.Plugins.SourceTypeCategory.Online, sources.SourceTypes[Type].Category);
        Assert.IsType<AddExchangeCalendarSourceTimelineViewModel>(sources.AddTimelineViewModelFactories[Type]());
    }

    [Fact]
    public void DayViewClipsTimedItemsToTheDayAndShowsAllDayItemsInactiveOnTheirDayOnly()
    {
        using var host = Calendars.Start();
        var timeline = WithToken(host);

        // The same timeline is loaded for two days in a row, so an item that crosses midnight
        // shows up on both days.
        var (today, error) = host.LoadDay(timeline, Calendars.Day);
        var (tomorrow, _) = host.LoadDay(timeline, Calendars.Day.AddDays(1));

        Assert.Null(error);
        // The token still had time: it was not renewed, so the timeline was not saved anew.
        Assert.Null(timeline.Timestamp);
        // "Late review" runs from 23:00 to 01:00, so each day keeps only its own part, cut at
        // midnight.
        Assert.Equal(new[] { "Standup (Room 4) 14 09:00-14 09:15", "Late review 14 23:00-15 00:00" }, today.Activities.Select(Calendars.Times));
        Assert.Single(today.Activities.Select(a => a.Group).Distinct());
        // The all-day "Holiday" appears only on the 15th and is marked inactive. Timed items stay
        // active.
        Assert.Equal(new[] { "Late review 15 00:00-15 01:00", "Holiday 15 00:00-16 00:00 inactive" }, tomorrow.Activities.Select(Calendars.Times));
    }

    [Fact]
    public void ActivitiesOverDaysKeepTheEntriesThatMatchTheQuery()
    {
        using var host = Calendars.Start();

        var activities = host.Fetch(WithToken(host), Calendars.Day, Calendars.Day.AddDays(1), "review");

        // Only entries matching "review" are kept, newest first. Each day's clipped part comes
        // back as a separate activity.
        Assert.Equal(new[] { "Late review 15 00:00-15 01:00", "Late review 14 23:00-15 00:00" }, activities.Select(Calendars.Times));
    }

    [Fact]
    public void WithoutTokenOrCredentialsTheDayViewReportsTheError()
    {
        using var host = Calendars.Start();

        // A bare timeline has neither a token nor a username and password.
        var (_, error) = host.LoadDay(host.Create(Type), Calendars.Day);

        // The message is checked on the innermost exception because the loader may wrap the
        // original error.
        Assert.Contains("neither a sign-in token nor mail-server credentials", Calendars.Innermost(error).Message);
    }

    [Fact]
    public void MailServerCredentialsReadTheCalendarOverEwsAndAWrongPasswordIsRefused()
    {
        using var host = Calendars.Start();
        var ipe = host.Services.GetRequiredService<IPE>();
        var timeline = host.Create(Type);
        timeline.Properties[ExchangeCalendarConstants.UsernameKeyName] = "me@example.com";
        // The password is stored encrypted. The importer gets ipe.Decrypt to read it back.
        timeline.Properties[ExchangeCalendarConstants.PasswordKeyName] = ipe.Encrypt("secret");

        var (tomorrow, error) = host.LoadDay(timeline, Calendars.Day.AddDays(1));

        Assert.Null(error);
        Assert.Equal(new[] { "Late review 15 00:00-15 01:00", "Holiday 15 00:00-16 00:00 inactive" }, tomorrow.Activities.Select(Calendars.Times));
        // The importer itself drops the items of the widened query window that miss the day.
        var events = ExchangeCalendarImporter.GetEvents((ExchangeCalendarTimeline)timeline, () => new Group(), () => new Activity(),
            Calendars.Day.AddDays(1), Calendars.Day.AddDays(2), host.Services.GetRequiredService<Office365CalendarService>(), ipe.Decrypt, TimeSpan.Zero);
        // The importer on its own gives the same day as the loader.
        Assert.Equal(tomorrow.Activities.Select(Calendars.Times), events.Select(Calendars.Times));

        // A different password, encrypted the same way, must make the server refuse the sign-in.
        timeline.Properties[ExchangeCalendarConstants.PasswordKeyName] = ipe.Encrypt("wrong");
        var (_, refused) = host.LoadDay(timeline, Calendars.Day);
        Assert.Contains("unauthorized", Calendars.Innermost(refused).Message);
    }
}
