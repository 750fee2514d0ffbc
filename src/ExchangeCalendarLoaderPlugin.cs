/*
 * Registers an Exchange calendar data source with the host application when the plugin is
 * constructed. It registers the Office 365 types, a timeline type with its timeline and entity
 * factories, and a source type with its day view loader, wizard view model and activity fetcher,
 * all keyed by the string that also serves as the name's translation key.
 */
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Ioc;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Client.Views;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Shared.ObjectBuilding;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
	[Plugin]
	public class ExchangeCalendarLoaderPlugin
	{
		/// <summary>
		/// Kept so that the name lambdas below translate when they are called, not once during
		/// construction.
		/// </summary>
		private readonly ITranslator _translator;

		private const string ExchangeCalendarPluginNameTranslationKey = "ManicTime.Plugin.ExchangeCalendar.Name";

		public ExchangeCalendarLoaderPlugin(IServiceLocator serviceLocator, ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry, ISourceTypeRegistry sourceTypeRegistry, IObjectBuilder objectBuilder, PluginContext pluginContext, IServiceRegistry serviceRegistry)
		{
			// These are registered before the object builder constructs the day view loader and
			// the activity fetcher below.
			serviceRegistry.RegisterInstance<Office365Authentication>();
			serviceRegistry.RegisterInstance<Office365Credentials>();
			serviceRegistry.RegisterInstance<Office365CalendarService>();
			_translator = translator;
			ExchangeCalendarDayViewLoader exchangeCalendarDayViewLoader = objectBuilder.Build<ExchangeCalendarDayViewLoader>();
			// Multiple instances are allowed, matching supportsMultipleSources on the source type,
			// so several Exchange calendar timelines can be added.
			TimelineType timelineType = new TimelineType(pluginContext.Spec, "ManicTime.Plugin.ExchangeCalendar.Name", () => _translator.GetTranslation(ExchangeCalendarPluginNameTranslationKey)).WithAllowMultipleInstances(allowMultipleInstances: true);
			timelineTypeRegistry.RegisterTimeline(timelineType);
			// The lambda captures timelineType, so that must exist first; each call creates a
			// timeline whose display name defaults to the type's default name.
			timelineTypeRegistry.RegisterTimelineFactory("ManicTime.Plugin.ExchangeCalendar.Name", () => new ExchangeCalendarTimeline(timelineType, "ManicTime.Plugin.ExchangeCalendar.Name", "ManicTime.Plugin.ExchangeCalendar.Description", timeline => timeline.TimelineType.GetDefaultDisplayName()));
			timelineTypeRegistry.RegisterTimelineEntityFactory("ManicTime.Plugin.ExchangeCalendar.Name", () => new SingleGroupActivity());
			sourceTypeRegistry.RegisterDayViewLoader("ManicTime.Plugin.ExchangeCalendar.Name", exchangeCalendarDayViewLoader);
			// Passed as a method group, so the locator is asked for the view model whenever the
			// factory runs, not here.
			sourceTypeRegistry.RegisterAddTimelineViewModelFactory("ManicTime.Plugin.ExchangeCalendar.Name", serviceLocator.GetInstance<AddExchangeCalendarSourceTimelineViewModel>);
			sourceTypeRegistry.RegisterSourceType(new SourceType("ManicTime.Plugin.ExchangeCalendar.Name", () => _translator.GetTranslation(ExchangeCalendarPluginNameTranslationKey), supportsMultipleSources: true).WithHelpTopic(WebTopics.HelpAddExchangeTimeline).WithIcon32Path("ExchangeCalendar/Resources/exchange-logo-32.png").WithGetDescription(() => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.WizardExplanation")));
			sourceTypeRegistry.RegisterActivityFetcher("ManicTime.Plugin.ExchangeCalendar.Name", objectBuilder.Build<ExchangeCalendarActivityFetcher>());
		}
	}
}
