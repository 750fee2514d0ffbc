/*
 * Registers the Exchange calendar timeline type and source type with the host when the plugin is
 * constructed, using services passed into the constructor. Every registration uses the
 * ExchangeCalendarPluginConstants.ExchangeCalendar key. This is how the timeline factory, entity
 * factory, day-view loader, add-timeline view model factory and activity fetcher are found
 * together.
 */
using System;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Timeline = Finkit.ManicTime.Plugins.Timelines.Timeline;
using TimelineType = Finkit.ManicTime.Plugins.Timelines.TimelineType;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    [Finkit.ManicTime.Shared.Plugins.PluginAttribute]
    public class ExchangeCalendarPlugin
    {
        /// <summary>
        /// The same translation key names both the timeline type and the source type.
        /// </summary>
        private const string ExchangeCalendarPluginNameTranslationKey = "ManicTime.Plugin.ExchangeCalendar.Name";

        public ExchangeCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            ExchangeCalendarDayViewLoader loader,
            Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
            ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher
        )
        {
            // The name is passed as a delegate, so the translation is looked up when needed rather
            // than at registration. WithAllowMultipleInstances lets more than one timeline of this
            // type exist.
            TimelineType timelineType = new TimelineType(
                pluginContext.Spec,
                ExchangeCalendarPluginConstants.ExchangeCalendar,
                () => translator.GetTranslation(ExchangeCalendarPluginNameTranslationKey)
            ).WithAllowMultipleInstances();
            timelineTypeRegistry.RegisterTimeline(timelineType);
            // Each call creates a new ExchangeCalendarTimeline, whose display name comes from the
            // timeline type's default name.
            timelineTypeRegistry.RegisterTimelineFactory(ExchangeCalendarPluginConstants.ExchangeCalendar, () =>
                new ExchangeCalendarTimeline(timelineType,
                    ExchangeCalendarPluginConstants.ExchangeCalendarClientName,
                    ExchangeCalendarPluginConstants.ExchangeCalendarTimelineIcon32PathTranslationKey,
                    (Timeline timeline) => timeline.TimelineType.GetDefaultDisplayName()
                ));

            // Entities of this timeline are created as SingleGroupActivity, matching the one Group
            // that the importer assigns to each activity.
            timelineTypeRegistry.RegisterTimelineEntityFactory(ExchangeCalendarPluginConstants.ExchangeCalendar, () => new SingleGroupActivity());
            // The description is also translated lazily through its delegate, and the help topic
            // and icon are attached to the same source type.
            sourceTypeRegistry.RegisterSourceType(new SourceType(ExchangeCalendarPluginConstants.ExchangeCalendar,
                () => translator.GetTranslation(ExchangeCalendarPluginNameTranslationKey), 59)
                .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
                .WithIcon32Path(ExchangeCalendarPluginConstants.ExchangeCalendarSourceTypeIcon32PathTranslationKey).WithGetDescription(() => translator.GetTranslation(ExchangeCalendarPluginConstants.ExchangeCalendarSourceTypeDescriptionTranslationKey)));

            // The loader and the fetcher are the single injected instances, so all timelines of
            // this type share them.
            sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarPluginConstants.ExchangeCalendar, loader);
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarPluginConstants.ExchangeCalendar,
                createAddExchangeCalendarSourceTimelineViewModel);
            sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarPluginConstants.ExchangeCalendar,
                exchangeCalendarActivityFetcher);
        }
    }
}
