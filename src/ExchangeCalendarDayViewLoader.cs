/*
 * Loads raw Office 365 calendar events for a day view on a queued work item and hands the outcome
 * to a callback. BeginLoad returns at once; the queued work shifts the time window, creates one
 * client, then reads events separately for each activity timeline and maps each event to one
 * activity, with no sorting, merging or gap filling. The callback receives either the dictionary
 * of results or the exception, never both.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Time;
using ManicTime.Office365Calendar;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalendarService;
        private readonly IPE _ipe;
        private readonly GlobalAppSettings _globalAppSettings;

        public ExchangeCalendarDayViewLoader(
            ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials,
            Office365CalendarService office365CalendarService,
            IPE ipe,
            GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _credentials = credentials;
            _office365CalendarService = office365CalendarService;
            _ipe = ipe;
            _globalAppSettings = globalAppSettings;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime,
                              DateTime toLocalTime,
                              Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(() =>
            {
                var result = new Dictionary<Timeline, DayViewLoadResult>();
                try
                {
                    var client = _office365CalendarService.CreateExchangeClient();

                    DayStartShift dayShift = _ipe.GetDayStartShift();

                    // Both ends move forward by the day-start shift, e.g. a from time of 00:00
                    // with ShiftSecondsInDay of 14400 becomes 04:00.
                    DateTime startDateTime = fromLocalTime.AddSeconds(dayShift.ShiftSecondsInDay);
                    DateTime endDateTime = toLocalTime.AddSeconds(dayShift.ShiftSecondsInDay);

                    // Only the keys are read; the timestamp values play no part in the load.
                    foreach (var timelineWithTimestamp in timelinesWithTimestamps)
                    {
                        var timeline = timelineWithTimestamp.Key;
                        var activityTimeline = timeline as ActivityTimeline;
                        // Timelines that are not activity timelines get no entry in the result.
                        if (activityTimeline == null) continue;

                        var timelineGrammar = _timelineEntityFactory.Create<Group>(timeline);
                        // The same window is read again for every activity timeline, so two such
                        // timelines mean two service calls.
                        var calendarEvents =
                                _office365CalendarService.ReadCalendarEvents(client, startDateTime, endDateTime);

                        // One slot per event, sized from Count, so the loop below fills the array
                        // exactly.
                        var activities = new Activity[calendarEvents.Count];
                        int i = 0;
                        foreach (var calendarEvent in calendarEvents)
                        {
                            // The subject is replaced on the event object itself, not on a copy.
                            if (String.IsNullOrEmpty(calendarEvent.Subject))
                                calendarEvent.Subject = activityTimeline.EmptyActivityName;
                            var activity = new Activity
                            {
                                StartTime = calendarEvent.StartTime,
                                EndTime = calendarEvent.EndTime,
                                DisplayName = calendarEvent.Subject,
                                Grammar = timelineGrammar
                            };
                            // Cancelled events are marked only in debug mode; otherwise they
                            // appear like any other event.
                            if (calendarEvent.IsCancelled && Office365Service.DebugMode) activity.DisplayName += "(cancelled)";
                            activities[i++] = activity;
                        }

                        // No folders are produced for the day view.
                        result.Add(timeline, new DayViewLoadResult(activities, new Folder[0], null));
                    }
                }
                catch (Exception ex)
                {
                    // A failed read, such as a network error or a rejected token, is reported
                    // through the callback.
                    onLoadComplete(null, ex);
                    // Returning here keeps the callback from firing a second time with a partial
                    // result.
                    return;
                }
                // Reached only when every timeline loaded; a failure in any one of them discards
                // the results already built for the others.
                onLoadComplete(result, null);
            });
        }
    }
}
