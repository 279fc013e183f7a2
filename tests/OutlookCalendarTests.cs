using ClientPlugins.Timelines.OutlookCalendar;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Microsoft.Extensions.DependencyInjection;

namespace Tests;

public class OutlookCalendarTests
{
    private const string Type = OutlookCalendarPlugin.TimelineTypeName;

    [Fact]
    public void PluginRegistersItsTypeFactoriesLoaderFetcherAndWizard()
    {
        using var host = TestHost.Start();
        var timelines = host.Services.GetRequiredService<TimelineTypeRegistry>();
        var sources = host.Services.GetRequiredService<SourceTypeRegistry>();

        Assert.IsType<OutlookCalendarTimeline>(timelines.TimelineFactories[Type]());
        Assert.IsType<OutlookCalendarDayViewLoader>(sources.DayViewLoaders[Type]);
        Assert.IsType<OutlookCalendarActivityFetcher>(sources.ActivityFetchers[Type]);
        Assert.True(sources.SourceTypes.ContainsKey(Type));
        Assert.IsType<AddOutlookCalendarSourceTimelineViewModel>(sources.AddTimelineViewModelFactories[Type]());
    }

    [Fact]
    public void LoaderReportsEveryTimelineInOneCallWithTheImportError()
    {
        using var host = TestHost.Start();
        // Two timelines go into one BeginLoad call.
        var timelines = new[] { host.Create(Type), host.Create(Type) };
        var reported = new TaskCompletionSource<(Dictionary<Timeline, DayViewLoadResult> Results, Exception Error)>();

        host.Services.GetRequiredService<SourceTypeRegistry>().DayViewLoaders[Type].BeginLoad(
            timelines.ToDictionary(t => t, _ => (object)null), Calendars.Day, Calendars.Day.AddDays(1),
            (results, error) => reported.TrySetResult((results, error)));

        Assert.True(reported.Task.Wait(TimeSpan.FromSeconds(30)));
        var (results, error) = reported.Task.Result;
        // Every timeline passed in is reported back, each with a null result, together with one
        // shared error.
        Assert.Equal(timelines, results.Keys);
        Assert.All(results.Values, Assert.Null);
        Assert.NotNull(error);
        // Fetch fails with the same exception type as the loader.
        Assert.Throws(error.GetType(), () => host.Fetch(timelines[0], Calendars.Day, Calendars.Day.AddDays(2)));
    }

    [Fact]
    public void GroupsRules()
    {
        var groups = new OutlookGroups { new Group { DisplayName = "Work" }, new Group { DisplayName = "Travel" } };
        // Before a default group is set, GetGroup throws.
        Assert.Throws<Exception>(() => groups.GetGroup("Work"));

        var calendar = new Group { DisplayName = "Calendar" };
        groups.SetDefaultGroup(new Group { DisplayName = "Earlier" });
        // The second default replaces the first. The count of 3 is the two named groups plus one
        // default.
        groups.SetDefaultGroup(calendar);

        Assert.Equal(3, groups.Count);
        Assert.Same(calendar, groups.GetGroup(""));
        // With several categories, the first name in the string wins, not the order of the groups.
        Assert.Equal("Travel", groups.GetGroup("Travel, Work").DisplayName);
        // Lower-case "work" does not match "Work", so the default group is returned.
        Assert.Same(calendar, groups.GetGroup("work"));
        Assert.Equal(0x4054ff, OutlookGroups.MapOutlookColorToColor(0));
        Assert.Equal(0x4344a9, OutlookGroups.MapOutlookColorToColor(25));
        // Only colour indexes 0 to 25 are mapped.
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(-1));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
    }
}
