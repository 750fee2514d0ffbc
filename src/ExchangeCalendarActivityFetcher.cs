/*
 * Turns Office 365 calendar events into a sequence of activities for an activity timeline, laid
 * end to end. Enumerate converts the requested day numbers to local times using the day-start
 * shift and reads events for a window widened by a day on each side. It then replaces empty
 * subjects and sorts the events by start time. A single pass keeps one pending activity and merges
 * it with, trims it against or separates it from the next event, filling free stretches with
 * empty-named activities. Nothing is yielded until the whole list is built, and timelines that are
 * not activity timelines produce nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using ManicTime.Office365Calendar;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalendarService;
        private readonly IPE _ipe;
        private readonly GlobalAppSettings _globalAppSettings;

        public ExchangeCalendarActivityFetcher(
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

        /// <summary>
        /// As an iterator, none of this body runs until the caller starts enumerating, and the
        /// client and dates are computed before the timeline type is checked.
        /// </summary>
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query,
                                               DefaultNodeBehavior defaultNodeBehavior)
        {
            var client = _office365CalendarService.CreateExchangeClient();

            DayStartShift dayShift = _ipe.GetDayStartShift();
            DateTime startDateTime = DateTimeAdapters.LocalFromDateAndTime(startDate, dayShift.ShiftSecondsInDay);
            DateTime endDateTime = DateTimeAdapters.LocalFromDateAndTime(endDate, dayShift.ShiftSecondsInDay);

            var activityTimeline = timeline as ActivityTimeline;
            if (activityTimeline == null)
                yield break;

            // The read window starts one day before the start and ends one day after the end, so a
            // one-day range reads three days of events; the activities are not clipped back to the
            // requested range.
            var calendarEvents = _office365CalendarService.ReadCalendarEvents(
                client,
                startDateTime - new TimeSpan(1, 0, 0, 0, 0),
                endDateTime + new TimeSpan(1, 0, 0, 0, 0));

            // Events are sorted by start time, so each one starts no earlier than the one before it
            // and the activities go forward without overlapping.
            var alteredCalendarEvents = calendarEvents.Select(e =>
                                           {
                                               // Subject is overwritten on the event the service
                                               // returned before the copy is made, so an event
                                               // without a subject takes the timeline's name for
                                               // empty activities.
                                               e.Subject = String.IsNullOrEmpty(e.Subject)
                                                             ? activityTimeline.EmptyActivityName
                                                             : e.Subject;
                                               return new Office365CalendarEvent(e);
                                           }).OrderBy(e => e.StartTime);

            var timelineGrammar = _timelineEntityFactory.Create<Group>(timeline);

            // last holds the pending activity not yet added to list; it starts as an entity from
            // the factory, and when the event list is empty that entity is the only thing yielded.
            Activity last = _timelineEntityFactory.Create<Activity>(timeline);
            var list = new List<Activity>();
            foreach (var calendarEvent in alteredCalendarEvents)
            {
                var newest = new Activity
                {
                    StartTime = calendarEvent.StartTime,
                    EndTime = calendarEvent.EndTime,
                    DisplayName = calendarEvent.Subject,
                    Grammar = timelineGrammar
                };

                // The suffix is added before the merge test below, so a cancelled event never
                // merges with a same-named event that is not cancelled; outside debug mode
                // cancelled events look like any other.
                if (calendarEvent.IsCancelled && Office365Service.DebugMode) newest.DisplayName += "(cancelled)";

                if (last.IsGap)
                {
                    list.Add(last);
                    last = newest;
                }
                else if (calendarEvent.StartTime <= last.EndTime &&
                    newest.DisplayName == last.DisplayName)
                {
                    // Same name, touching or overlapping: the pending activity is extended in
                    // place, e.g. X 9:00-10:00 then X 9:30-11:00 becomes X 9:00-11:00; because
                    // this test uses <=, same-named back-to-back events merge here before the ==
                    // branch is reached.
                    last.EndTime = newest.EndTime;
                }
                else if (calendarEvent.StartTime < last.EndTime)
                {
                    // Different name, overlapping: the pending activity is cut where the new one
                    // starts, e.g. A 9:00-10:00 then B 9:30-10:30 emits A 9:00-9:30 and B becomes
                    // pending.
                    var lastRecalculated = new Activity
                    {
                        StartTime = last.StartTime,
                        EndTime = calendarEvent.StartTime,
                        DisplayName = last.DisplayName,
                        Grammar = timelineGrammar
                    };
                    list.Add(lastRecalculated);
                    last = newest;
                }
                else if (calendarEvent.StartTime == last.EndTime)
                {
                    // Back to back with different names, so the pending activity is emitted
                    // unchanged.
                    list.Add(last);
                    last = newest;
                }
                else if (calendarEvent.StartTime > last.EndTime)
                {
                    list.Add(last);

                    // A free stretch between events is filled, e.g. A ending at 10:00 and B
                    // starting at 10:30 emit A, then an empty-named 10:00-10:30 activity, and B
                    // becomes pending.
                    var gap = new Activity()
                    {
                        StartTime = last.EndTime,
                        EndTime = newest.StartTime,
                        DisplayName = activityTimeline.EmptyActivityName,
                        Grammar = timelineGrammar
                    };
                    list.Add(gap);

                    last = newest;
                }
            }
            // The activity still held in last is the final meeting of the range.
            list.Add(last);
            // Every event has been read and processed before the first activity reaches the
            // caller.
            foreach (var activity in list)
            {
                yield return activity;
            }
        }
    }
}
