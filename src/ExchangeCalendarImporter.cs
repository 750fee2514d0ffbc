/*
 * Turns calendar entries for a requested time range into Activity objects, each with a Group. The
 * public GetEvents picks the source from the timeline: a stored username and encrypted password go
 * through the legacy Exchange service, otherwise an access token goes through the Office 365
 * service, and with neither it throws. Both paths fetch one extra day on each side of the range
 * and then filter. All-day entries are kept only when their start matches the shifted range start,
 * and they then span the whole range as inactive activities. Timed entries are limited to the
 * range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard.CalendarGroups;
using Exchange365WS;
using Oblatix.ManicTime.Client.ActivityTimelines;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.TimeProviders;
using Group = Oblatix.ManicTime.Plugins.Groups.Group;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class ExchangeCalendarImporter
    {
        public static Activity[] GetEvents(
            ExchangeCalendarTimeline timeline,
            Func<Group> getNewGroup,
            Func<Activity> getNewActivity,
            DateTime from,
            DateTime to,
            Office365CalendarService office365CalendarService,
            Func<string, string> decryptPassword,
            TimeSpan dayStartShift
            )
        {
            // Credentials take precedence: when both properties exist, the legacy path is used
            // even if an access token is also set.
            if (timeline.Properties.TryGetValue(ExchangeCalendarPluginConstants.Username, out object username)
                && timeline.Properties.TryGetValue(ExchangeCalendarPluginConstants.EncryptedPassword, out object password))
            {
                // The range is padded by a day on each side, and entries outside from..to are
                // dropped later in the private GetEvents.
                var calendarItems = ExchangeCalendarService.GetCalendarItems((string)username,
                    decryptPassword((string)password),
                    from.AddDays(-1),
                    to.AddDays(1));
                return GetEvents(getNewActivity, getNewGroup, calendarItems.ToArray(), from, to, dayStartShift);
            }

            if (timeline.AccessToken != null)
            {
                // Both tasks are waited on synchronously through Result, so the calling thread
                // blocks until the items and the mailbox time zone are available.
                var calendarItemsTask = office365CalendarService.GetSelectedCalendarsWithItems(from.AddDays(-1), to.AddDays(1), timeline).ToArrayAsync();
                var timezone = office365CalendarService.GetTimezoneSetting(timeline).Result;
                var calendarItemsOrDefault = calendarItemsTask.Result;

                // The last argument is true when no calendars are selected, which makes every
                // calendar's items use the same fixed "Office 365" group values.
                return GetOfficeEvents(
                    getNewActivity,
                    getNewGroup,
                    calendarItemsOrDefault,
                    from,
                    to,
                    dayStartShift,
                    timezone,
                    timeline.SelectedCalendars.IsNullOrEmpty());
            }

            throw new Exception("Either Username and Password or OAuth must be set");
        }

        private static Activity[] GetOfficeEvents(
                Func<Activity> newActivity, Func<Group> newGroup,
                CalendarWithItems[] items,
                DateTime from,
                DateTime to,
                TimeSpan dayStartShift,
                Office365TimeZone timezoneSetting,
                bool useDefaultGroup
            )
        {
            // FindSystemTimeZoneById throws if the mailbox time zone id is not known on this
            // machine, so the whole import fails.
            var timezone = TimeZoneInfo.FindSystemTimeZoneById(timezoneSetting.TimeZone);

            var result = new List<Activity>();
            for (int i = 0; i < items.Length; i++)
            {
                var cItem = items[i];
                // A new group is created per calendar, so items of one calendar share a group
                // object.
                var group = useDefaultGroup ? newGroup().GroupWithAccessToken()
                    : newGroup().GroupWithUsername(cItem.CalendarData.Name, cItem.CalendarData.Color);

                foreach (var item in cItem.Items)
                {

                    // Only the all-day entry whose start equals the shifted range start is kept,
                    // so all-day entries from the padded neighbouring days are dropped.
                    if (item.IsAllDay && from.GetShiftedTime(dayStartShift) != item.Start.DateTime)
                        continue;

                    var times = CalendarItemService.GetTimes(item, timezone, from.GetShiftedTime(dayStartShift), to.GetShiftedTime(dayStartShift));

                    // A null result from GetTimes means a timed item is skipped; all-day items
                    // never use times.
                    if (item.IsAllDay == false && times == null)
                        continue;

                    Activity a = newActivity();
                    a.SourceId = item.Id;
                    // Subject "Standup", location "Room 1" and categories Red and Blue give
                    // "Standup @Room 1 (Red, Blue)".
                    a.DisplayName = item.Subject + (String.IsNullOrEmpty(item.Location?.DisplayName) ? "" : " @" + item.Location.DisplayName) + ((item.Categories != null && item.Categories.Count > 0) ? " (" + string.Join(", ", item.Categories) + ")" : "");
                    if (item.IsAllDay)
                    {
                        // All-day entries cover the full requested range and are marked inactive.
                        a.StartTime = from;
                        a.EndTime = to;
                        a.IsActive = false;
                    }
                    else
                    {
                        a.StartTime = times.StartTime;
                        a.EndTime = times.EndTime;
                    }

                    // Tooltip and details are built from the full display name plus the bare
                    // subject.
                    var task = item.Subject;
                    a.TooltipDescription = a.DisplayName.GetPluginTooltipDescription(task);
                    a.DetailsDescription = a.DisplayName.GetPluginDetailsDescription(task);
                    a.Group = group;

                    result.Add(a);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Used when no calendars are selected; display name, key and source id are all "Office
        /// 365", so items from different calendars end up under the same key.
        /// </summary>
        private static Group GroupWithAccessToken(this Group group)
        {
            group.DisplayName = "Office 365";
            group.DisplayKey = group.DisplayName;
            group.Color = Office365DefaultCalendarColor.Get();
            group.SourceId = group.DisplayName;
            return group;
        }

        /// <summary>
        /// The calendar name becomes the source id, so two calendars with the same name share one
        /// key. The calendar color is converted with ColorHelper.ToRgb when present, otherwise the
        /// default color is used.
        /// </summary>
        private static Group GroupWithUsername(this Group group, string name, string? color)
        {
            group.DisplayName = name;
            group.DisplayKey = group.DisplayName;
            group.Color = color is not null ? ColorHelper.ToRgb(color) : Office365DefaultCalendarColor.Get();
            group.SourceId = name;
            return group;
        }

        /// <summary>
        /// Legacy path: a single "Exchange Calendar" group is created once and shared by every
        /// returned activity.
        /// </summary>
        private static Activity[] GetEvents(Func<Activity> newActivity, Func<Group> newGroup, CalendarItemType[] items, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            var activities = new List<Activity>();
            var group = newGroup();

            group.DisplayName = "Exchange Calendar";
            group.DisplayKey = group.DisplayName;
            group.Color = Office365DefaultCalendarColor.Get();
            group.SourceId = "Exchange Calendar";
            foreach (CalendarItemType item in items)
            {
                // The item start is converted with ToClockLocalTime before it is compared to the
                // shifted range start.
                if (item.IsAllDayEvent && from.GetShiftedTime(dayStartShift) != item.Start.ToClockLocalTime())
                {
                    continue;
                }

                // A timed event from the padded day before or after the range is skipped, as it
                // does not overlap from..to.
                if (!item.IsAllDayEvent && (item.End.ToClockLocalTime() <= from || item.Start.ToClockLocalTime() >= to))
                    continue;

                Activity a = newActivity();
                a.SourceId = item.ItemId.Id;
                a.DisplayName = item.Subject + (String.IsNullOrEmpty(item.Location) == false ? " @" + item.Location : "") + ((item.Categories != null && item.Categories.Length > 0) ? " (" + string.Join(", ", item.Categories) + ")" : "");
                if (item.IsAllDayEvent)
                {
                    a.StartTime = from;
                    a.EndTime = to;
                    a.IsActive = false;
                }
                else
                {
                    // Timed entries are clipped to the range; an 08:00–10:00 item with from at
                    // 09:00 starts at 09:00.
                    a.StartTime = from > item.Start.ToClockLocalTime() ? from : item.Start.ToClockLocalTime();
                    a.EndTime = to < item.End.ToClockLocalTime() ? to : item.End.ToClockLocalTime();
                }

                var task = item.Subject;
                a.TooltipDescription = a.DisplayName.GetPluginTooltipDescription(task);
                a.DetailsDescription = a.DisplayName.GetPluginDetailsDescription(task);
                a.Group = group;

                activities.Add(a);
            }
            return activities.ToArray();
        }
    }
}
