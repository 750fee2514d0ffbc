/*
 * Registers the calendar plugin's services with the host's dependency injection container.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Microsoft.Extensions.DependencyInjection;
using ManicTime;
using ManicTime.Office365Calendar;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            // As a singleton, one Office365Credentials instance is shared by every consumer,
            // including Office365Authentication, which writes tokens into it.
            services.AddSingleton<Office365Authentication>();
            services.AddSingleton<Office365Credentials>();
            services.AddSingleton<DataAccessApi>();
            services.AddSingleton<Office365CalendarService>();
            services.AddSingleton<ExchangeCalendarActivityFetcher>();
            services.AddSingleton<ExchangeCalendarDayViewLoader>();
            // Transient, so each time the wizard's view model is resolved, a new instance is
            // created.
            services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();
        }
    }
}
