using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace Tests;

public class GoogleCalendarTests
{
    private const string Type = GoogleCalendarPlugin.TimelineTypeName;

    /// <summary>A timeline whose key has a stored token, as a finished sign-in leaves it.</summary>
    private static GoogleCalendarTimeline SignedIn(PluginHost host, string[] calendars, string token = "google-token")
    {
        // The client secrets and the token file sit under the data folder, in the plugin's own
        // Plugins subfolder.
        var contentDir = Path.Combine(host.Services.GetRequiredService<GlobalAppSettings>().GetSnapshot().DataDir(), "Plugins", "ClientPlugins.Timelines.GoogleCalendar");
        Directory.CreateDirectory(contentDir);
        // The client secrets are written first, so a client id and secret exist when the stored
        // token is read.
        File.WriteAllText(Path.Combine(contentDir, "client_secrets.json"), """{"installed":{"client_id":"id","client_secret":"secret"}}""");
        var timeline = (GoogleCalendarTimeline)host.Create(Type);
        // The token file name ends in the timeline key, so each timeline has its own token. Issued
        // now with an expiry of 86400 s (one day), it counts as fresh.
        File.WriteAllText(Path.Combine(contentDir, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-" + timeline.TimelineKey),
            $$"""{"access_token":"{{token}}","token_type":"Bearer","expires_in":86400,"refresh_token":"r","IssuedUtc":"{{DateTime.UtcNow:o}}"}""");
        timeline.CalendarsToShow = calendars;
        return timeline;
    }

    [Fact]
    public void PluginRegistersItsTypeFactoriesLoaderFetcherAndWizard()
    {
        using var host = Calendars.Start();
        var timelines = host.Services.GetRequiredService<TimelineTypeRegistry>();
        var sources = host.Services.GetRequiredService<SourceTypeRegistry>();

        Assert.IsType<GoogleCalendarTimeline>(timelines.TimelineFactories[Type]());
        Assert.IsType<GoogleCalendarDayViewLoader>(sources.DayViewLoaders[Type]);
        Assert.IsType<GoogleCalendarActivityFetcher>(sources.ActivityFetchers[Type]);
        Assert.True(sources.SourceTypes.ContainsKey(Type));
        Assert.IsType<AddGoogleCalendarTimelineViewModel>(sources.AddTimelineViewModelFactories[Type]());
    }

    [Fact]
    public void DayViewGroupsEachCalendarsTimedEventsClippedToTheDayWithoutAllDayEvents()
    {
        using var host = Calendars.Start();

        // The calendar ids are lower-case. The group names and colours shown in the day view come
        // from the calendar service.
        var timeline = SignedIn(host, ["work", "home"]);

        var (today, error) = host.LoadDay(timeline, Calendars.Day);
        var (tomorrow, _) = host.LoadDay(timeline, Calendars.Day.AddDays(1));

        Assert.Null(error);
        Assert.Equal(new[] { "Standup (Room 4) 14 09:00-14 09:15", "Late review 14 23:00-15 00:00", "Dentist 14 16:00-14 17:00" }, today.Activities.Select(Calendars.Times));
        // Each calendar becomes its own group with its own colour, and the groups follow the order
        // of CalendarsToShow.
        Assert.Equal(new[] { ("Work", 0x4986e7), ("Work", 0x4986e7), ("Home", 0x16a765) }, today.Activities.Select(a => (a.Group.DisplayName, a.Group.Color)));
        // Unlike Exchange, all-day events are left out, so only the clipped part of the review
        // remains on the 15th.
        Assert.Equal(new[] { "Late review 15 00:00-15 01:00" }, tomorrow.Activities.Select(Calendars.Times));
    }

    [Fact]
    public void ActivitiesComeNewestDayFirst()
    {
        using var host = Calendars.Start();

        // The later day's activities come before the earlier day's.
        var activities = host.Fetch(SignedIn(host, ["work"]), Calendars.Day, Calendars.Day.AddDays(1));

        Assert.Equal(new[] { "Late review 15 00:00-15 01:00", "Late review 14 23:00-15 00:00", "Standup (Room 4) 14 09:00-14 09:15" },
            activities.Select(Calendars.Times));
    }

    [Fact]
    public void WizardSignsInWithTheStoredTokenAndTicksTheTimelinesCalendars()
    {
        using var host = Calendars.Start();
        var page = (AddGoogleCalendarTimelineViewModel)host.Services.GetRequiredService<SourceTypeRegistry>().AddTimelineViewModelFactories[Type]();
        page.State.EditedTimeline = SignedIn(host, ["home"]);
        var listed = new TaskCompletionSource();
        // The handler is attached before OnViewLoaded because the calendar list loads in the
        // background.
        page.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(page.CalendarListVisible)) listed.TrySetResult(); };

        page.OnViewLoaded(false);

        // The wait is capped at 30 s, so a hang makes the test fail instead of blocking it.
        Assert.True(listed.Task.Wait(TimeSpan.FromSeconds(30)));
        // Only calendars named in CalendarsToShow start out ticked.
        Assert.Equal(new[] { ("work", false), ("home", true) }, page.CalendarList.Select(c => (c.Id, c.IsChecked)));
        // With a working token already stored, the page offers no further sign-in.
        Assert.False(page.AuthorizeCommand.CanExecute);

        // A refused token: the page shows the error, with an empty list, and does not fail.
        page = (AddGoogleCalendarTimelineViewModel)host.Services.GetRequiredService<SourceTypeRegistry>().AddTimelineViewModelFactories[Type]();
        // The "revoked" token is one the service refuses.
        page.State.EditedTimeline = SignedIn(host, ["home"], "revoked");
        var failed = new TaskCompletionSource();
        // A change in CanExecute marks the end of the failed sign-in attempt.
        page.AuthorizeCommand.CanExecuteChanged += (_, _) => failed.TrySetResult();

        page.OnViewLoaded(false);

        Assert.True(failed.Task.Wait(TimeSpan.FromSeconds(30)));
        Assert.Empty(page.CalendarList);
        Assert.False(page.ConnectionSuccessful);
        Assert.False(page.AuthorizeCommand.CanExecute);
    }
}
