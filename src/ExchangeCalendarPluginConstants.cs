/*
 * Holds the single string that names both the source type and the timeline type, two aliases of
 * it, and the translation keys for the icons and the wizard description.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// The source type and timeline type use the same identifier string.
    /// </summary>
    public class ExchangeCalendarPluginConstants
    {
        public const string SourceTypeName = "ManicTime/ExchangeCalendar";
        public const string TimelineTypeName = "ManicTime/ExchangeCalendar";
        public const string ExchangeCalendar = SourceTypeName;
        public const string ExchangeCalendarClientName = TimelineTypeName;
        /// <summary>
        /// Both icon keys name the same image path.
        /// </summary>
        public const string ExchangeCalendarTimelineIcon32PathTranslationKey = "ExchangeCalendar/Resources/exchange-logo-32.png";
        public const string ExchangeCalendarSourceTypeIcon32PathTranslationKey = "ExchangeCalendar/Resources/exchange-logo-32.png";
        public const string ExchangeCalendarSourceTypeDescriptionTranslationKey = "ManicTime.Plugin.ExchangeCalendar.WizardExplanation";
    }
}
