/*
 * Runs the plugin's calendar jobs against a local Graph server started by GraphStandIn from
 * graph-data.json. The server starts once, in the static constructor, and its address is published
 * through GRAPH_BASE_ADDRESS. Each test builds a provider with PluginHost.Start and opens the
 * saved timeline with a token. It then calls the calendar service, the day-view loader or the
 * activity fetcher. Expected times are built in UTC and turned to local time, so they match in any
 * time zone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using ClientPlugins.Timelines.ExchangeCalendar;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

/// <summary>
/// The calendar jobs, as the host calls them, against the Graph stand-in serving graph-data.json
/// two events a page.
/// </summary>
public class CalendarJobTests
{
    private const string Token = "test-token";
    private const string Key = ExchangeCalendarPluginConstants.ExchangeCalendar;

    static CalendarJobTests()
    {
        // The static constructor runs once before any test, so every test of the class shares this
        // one server and the token it accepts.
        var graph = GraphStandIn.Create(Path.Combine(AppContext.BaseDirectory, "graph-data.json"), Token, 0, 2);
        graph.StartAsync().GetAwaiter().GetResult();
        // The first listening URL plus "/v1.0" is the base that code reading GRAPH_BASE_ADDRESS
        // would call.
        Environment.SetEnvironmentVariable("GRAPH_BASE_ADDRESS", graph.Urls.First() + "/v1.0");
    }

    /// <summary>
    /// xUnit creates a new instance for each test, so this initializer runs once per test.
    /// </summary>
    private readonly ServiceProvider _provider = PluginHost.Start();
    private SourceTypeRegistry Sources => (SourceTypeRegistry)_provider.GetRequiredService<ISourceTypeRegistry>();

    private ExchangeCalendarTimeline OpenTimeline(string token = Token)
    {
        var timeline = PluginHost.OpenSavedTimeline(_provider, token);
        // Events with an empty subject are expected to show under this name, as "(free)" in the
        // tests below.
        timeline.EmptyActivityName = "(free)";
        return timeline;
    }

    /// <summary>
    /// The result has the same "dd HH:mm" form as Show's. For example, in a UTC+1 zone At(14, 9, 0)
    /// gives "14 10:00".
    /// </summary>
    private static string At(int day, int hour, int minute) =>
        new DateTime(2026, 12, day, hour, minute, 0, DateTimeKind.Utc).ToLocalTime().ToString("dd HH:mm");

    private static string[] Show(IEnumerable<Activity> activities) =>
        activities.Select(a => $"{a.StartTime:dd HH:mm}-{a.EndTime:dd HH:mm} {a.DisplayName}").ToArray();

    private string[] LoadDay(int day)
    {
        var timeline = OpenTimeline();
        var loaded = new TaskCompletionSource<DayViewLoadResult>();
        // The bounds have no kind and cover the whole local day, from midnight to the next
        // midnight.
        var from = new DateTime(2026, 12, day);
        Sources.DayViewLoaders[Key].BeginLoad(new Dictionary<Timeline, object> { [timeline] = timeline.Timestamp },
            from, from.AddDays(1), (result, error) => loaded.SetResult(result[timeline]));
        // If the callback does not fire within 30 seconds, the test fails here instead of hanging.
        Assert.True(loaded.Task.Wait(TimeSpan.FromSeconds(30)));
        return Show(loaded.Task.Result.Activities);
    }

    [Fact]
    public async Task CalendarList_GivesEachCalendarWithItsColourOrTheDefault()
    {
        // The opened timeline is not used; the call runs only to open the saved timeline with the
        // default token.
        OpenTimeline();
        var calendars = await _provider.GetRequiredService<Office365CalendarService>().GetCalendarViewModelItems();

        Assert.Equal(new[] { "work Work FF2E8B57", "holidays Holidays FF1BA0E1" },
            calendars.Select(c => $"{c.Id} {c.Name} {c.CalendarColor.ToArgb():X8}"));
    }

    [Fact]
    public void DayView_GivesTheDefaultCalendarsEventsOfTheDay_EmptySubjectTakingTheEmptyActivityName()
    {
        Assert.Equal(new[]
        {
            $"{At(14, 1, 0)}-{At(14, 2, 0)} Early",
            $"{At(14, 9, 0)}-{At(14, 9, 15)} Standup",
            $"{At(14, 10, 0)}-{At(14, 11, 0)} (free)"
        }, LoadDay(14));
    }

    [Fact]
    public void DayView_DayStartShiftMovesTheLoadedRange()
    {
        ((PE)_provider.GetRequiredService<IPE>()).DayStartShift.ShiftSecondsInDay = 4 * 3600;

        Assert.Equal(new[]
        {
            $"{At(14, 9, 0)}-{At(14, 9, 15)} Standup",
            $"{At(14, 10, 0)}-{At(14, 11, 0)} (free)",
            $"{At(15, 2, 0)}-{At(15, 3, 0)} Night"
        }, LoadDay(14));
    }

    [Fact]
    public void Fetch_MergesCutsJoinsAndFillsGapsInAForwardSequence()
    {
        var timeline = OpenTimeline();
        // Only the 18th's events appear among the results.
        var activities = Sources.ActivityFetchers[Key].Enumerate(timeline, 20261218, 20261219, "", default).ToArray();

        Assert.True(activities[0].IsGap); // the seed activity from the entity factory
        Assert.Equal(new[]
        {
            $"{At(18, 9, 0)}-{At(18, 10, 0)} Planning", // cut where the review inside it starts
            $"{At(18, 10, 0)}-{At(18, 11, 0)} Review",
            $"{At(18, 11, 0)}-{At(18, 13, 0)} (free)",
            $"{At(18, 13, 0)}-{At(18, 14, 30)} Sync", // two overlapping meetings of one name
            $"{At(18, 14, 30)}-{At(18, 15, 0)} Call",
            $"{At(18, 15, 0)}-{At(18, 16, 0)} (free)",
            $"{At(18, 16, 0)}-{At(18, 17, 0)} Wrap-up"
        }, Show(activities.Skip(1)));
    }

    [Fact]
    public async Task RejectedToken_FailsTheCallAndTheDayView()
    {
        // The server rejects any token but Token, so both calls below get 401.
        var timeline = OpenTimeline("another-token");
        var error = await Assert.ThrowsAsync<HttpRequestException>(() =>
            _provider.GetRequiredService<Office365CalendarService>().GetCalendarViewModelItems());

        Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);

        var failed = new TaskCompletionSource<Exception>();
        Sources.DayViewLoaders[Key].BeginLoad(new Dictionary<Timeline, object> { [timeline] = timeline.Timestamp },
            DateTime.Today, DateTime.Today.AddDays(1), (_, loadError) => failed.SetResult(loadError));
        // WaitAsync throws TimeoutException if the loader never reports back.
        var dayViewError = await failed.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(HttpStatusCode.Unauthorized, Assert.IsType<HttpRequestException>(dayViewError).StatusCode);
    }
}
