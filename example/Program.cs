// The start: does the host's part, and no more, to load the calendar plug-in and run its jobs.
// Usage: Example [calendars | dayview YYYY-MM-DD | fetch YYYY-MM-DD YYYY-MM-DD]
// The jobs read Microsoft Graph (GRAPH_BASE_ADDRESS) with the token in GRAPH_ACCESS_TOKEN.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Microsoft.Extensions.DependencyInjection;

// Builds the provider with the host's services and the plug-in's, then prints what the plug-in
// registered under its key or runs one job on a saved timeline. Registry lookups all use that one
// key; the jobs share one timeline, opened with the token before the command is checked. The
// process returns 0 after the summary or a job and 2 for an unknown command.
var provider = PluginHost.Start();
var key = ExchangeCalendarPluginConstants.ExchangeCalendar;
// The cast is needed because the interface has only Register methods; a key the plug-in did not
// register makes the indexers below throw KeyNotFoundException.
var sources = (SourceTypeRegistry)provider.GetRequiredService<ISourceTypeRegistry>();
var command = args.Length > 0 ? args[0] : "";
if (command == "")
{
    var timelines = (TimelineTypeRegistry)provider.GetRequiredService<ITimelineTypeRegistry>();
    var sourceType = sources.SourceTypes[key];
    Console.WriteLine($"source type: {sourceType.Name} ({sourceType.GetDisplayName()})");
    Console.WriteLine($"  timeline type: {timelines.TimelineTypes[key].GetDefaultDisplayName()}");
    Console.WriteLine($"  timeline factory makes: {timelines.TimelineFactories[key]().GetType().Name}");
    Console.WriteLine($"  day-view loader: {sources.DayViewLoaders[key].GetType().Name}");
    Console.WriteLine($"  add-timeline wizard factory makes: {sources.AddTimelineViewModelFactories[key]().GetType().Name}");
    Console.WriteLine($"  activity fetcher: {sources.ActivityFetchers[key].GetType().Name}");
    return 0;
}

var timeline = PluginHost.OpenSavedTimeline(provider, Environment.GetEnvironmentVariable("GRAPH_ACCESS_TOKEN") ?? "");
// Parses the argument at index i in the exact yyyy-MM-dd form; another form throws
// FormatException, a missing argument IndexOutOfRangeException.
DateTime Date(int i) => DateTime.ParseExact(args[i], "yyyy-MM-dd", CultureInfo.InvariantCulture);
void Print(IEnumerable<Activity> activities)
{
    foreach (var a in activities)
        Console.WriteLine($"{a.StartTime:yyyy-MM-dd HH:mm} - {a.EndTime:yyyy-MM-dd HH:mm}  {a.DisplayName}");
}

switch (command)
{
    case "calendars":
        // The colour prints as eight hex digits of ARGB: an opaque 27, 160, 225 prints as
        // FF1BA0E1.
        foreach (var calendar in await provider.GetRequiredService<Office365CalendarService>().GetCalendarViewModelItems())
            Console.WriteLine($"{calendar.Id}  {calendar.Name}  #{calendar.CalendarColor.ToArgb():X8}");
        break;
    case "dayview":
        // BeginLoad answers through a callback; this task makes it awaitable: a null error
        // completes it with the result, any other error faults it so the await below rethrows.
        var loaded = new TaskCompletionSource<Dictionary<Timeline, DayViewLoadResult>>();
        // The range is one day, from midnight of the given date to the next midnight.
        sources.DayViewLoaders[key].BeginLoad(new Dictionary<Timeline, object> { [timeline] = timeline.Timestamp },
            Date(1), Date(1).AddDays(1), (result, error) =>
            {
                if (error is null) loaded.SetResult(result);
                else loaded.SetException(error);
            });
        Print((await loaded.Task)[timeline].Activities);
        break;
    case "fetch":
        // Days go to the fetcher as integers year*10000 + month*100 + day, made by formatting as
        // yyyyMMdd and parsing back.
        Print(sources.ActivityFetchers[key].Enumerate(timeline, int.Parse(Date(1).ToString("yyyyMMdd")),
            int.Parse(Date(2).ToString("yyyyMMdd")), "", default));
        break;
    default:
        Console.Error.WriteLine("Usage: Example [calendars | dayview YYYY-MM-DD | fetch YYYY-MM-DD YYYY-MM-DD]");
        return 2;
}
return 0;

public static class PluginHost
{
    /// <summary>
    /// Joins the host's services, the plug-in's configurator and the plug-in, as the host does.
    /// </summary>
    public static ServiceProvider Start()
    {
        // One registry object is registered under three interfaces, so the timeline types and
        // factories registered through ITimelineTypeRegistry are the ones ITimelineFactory and
        // ITimelineEntityFactory use.
        var timelines = new TimelineTypeRegistry();
        var services = new ServiceCollection()
            .AddSingleton<ITimelineTypeRegistry>(timelines)
            .AddSingleton<ITimelineFactory>(timelines)
            .AddSingleton<ITimelineEntityFactory>(timelines)
            .AddSingleton<ISourceTypeRegistry>(new SourceTypeRegistry())
            .AddSingleton(new PluginContext { Spec = "ExchangeCalendar" })
            .AddSingleton<ITranslator, Translator>()
            .AddSingleton<IPE, PE>()
            .AddSingleton<GlobalAppSettings>()
            .AddSingleton<TimelinesMessageClient>()
            .AddSingleton<Func<AddExchangeCalendarSourceTimelineViewModel>>(p =>
                p.GetRequiredService<AddExchangeCalendarSourceTimelineViewModel>);
        // The configurator must add its services before BuildServiceProvider, since the built
        // provider does not see later additions to the collection.
        new ExchangeCalendarPluginServiceConfigurator().ConfigureServices(services);
        var provider = services.BuildServiceProvider();
        // The instance is not kept; any registrations it makes through the injected registries
        // stay in the provider's singletons, which the caller reads.
        ActivatorUtilities.CreateInstance<ExchangeCalendarPlugin>(provider);
        return provider;
    }

    /// <summary>
    /// A saved calendar timeline, made by the registered factory, that carries a token valid for an
    /// hour; the shared credentials are loaded from it, so no sign-in is called.
    /// </summary>
    public static ExchangeCalendarTimeline OpenSavedTimeline(IServiceProvider provider, string accessToken)
    {
        var key = ExchangeCalendarPluginConstants.ExchangeCalendar;
        var timeline = (ExchangeCalendarTimeline)provider.GetRequiredService<ITimelineFactory>().Create(key, key);
        timeline.AccessToken = accessToken;
        timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(DateTimeOffset.UtcNow.AddHours(1));
        timeline.SerializedTokenCache = [];
        // Runs last, after the token fields are set, because the shared credentials are read from
        // this timeline.
        provider.GetRequiredService<Office365Credentials>().SetGlobalCredentialsFromTimelineOptions(timeline);
        return timeline;
    }
}
