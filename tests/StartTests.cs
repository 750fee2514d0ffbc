/*
 * Checks that starting the plugin registers its source type, day-view loader, activity fetcher and
 * add-timeline wizard under one key. It also checks that the timeline factory builds a timeline of
 * the plugin's type.
 */
using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

public class StartTests
{
    [Fact]
    public void Start_RegistersTheLoaderFetcherAndWizardUnderTheSourceTypeKey()
    {
        var provider = PluginHost.Start();
        var key = ExchangeCalendarPluginConstants.ExchangeCalendar;
        var sources = (SourceTypeRegistry)provider.GetRequiredService<ISourceTypeRegistry>();

        Assert.Equal(key, sources.SourceTypes[key].Name);
        Assert.IsType<ExchangeCalendarDayViewLoader>(sources.DayViewLoaders[key]);
        Assert.IsType<ExchangeCalendarActivityFetcher>(sources.ActivityFetchers[key]);
        // The registry holds a factory for the wizard, so it is invoked here to check the type of
        // view model it builds.
        Assert.IsType<AddExchangeCalendarSourceTimelineViewModel>(sources.AddTimelineViewModelFactories[key]());
        // The day-view loader and the fetcher skip a timeline that is no activity timeline.
        var timeline = provider.GetRequiredService<ITimelineFactory>().Create(key, key);
        // The timeline must be an ExchangeCalendarTimeline and also an ActivityTimeline.
        Assert.IsAssignableFrom<ActivityTimeline>(Assert.IsType<ExchangeCalendarTimeline>(timeline));
    }
}
