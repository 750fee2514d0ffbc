/*
 * Reads Office 365 calendars, their items and the calendar time-zone setting through
 * DataAccessApi, using the access token held in the shared credentials. Each public read first
 * calls RefreshTokenIfNeeded, which renews the token when it expires within five minutes. When a
 * timeline is passed, a renewal copies the new token data onto that timeline and saves it through
 * the timelines message client. Calendar selection falls back to the default calendars when no ids
 * are chosen. ReadCalendarEvents flattens the chosen calendars' items into events in local time.
 */
using ClientPlugins.Timelines.ExchangeCalendar;
using Finkit.ManicTime.Client.Main.Logic;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365CalendarService
{
    private readonly Office365Authentication _office365Authentication;
    /// <summary>
    /// Every data call reads AccessToken from this object only after the refresh step has run.
    /// </summary>
    private readonly Office365Credentials _credentials;
    private readonly TimelinesMessageClient _timelinesMessageClient;
    private readonly DataAccessApi _dataAccessApi;

    public Office365CalendarService(Office365Credentials credentials, Office365Authentication authentication, TimelinesMessageClient timelinesMessageClient, DataAccessApi dataAccessApi)
    {
        _credentials = credentials;
        _office365Authentication = authentication;
        _timelinesMessageClient = timelinesMessageClient;
        _dataAccessApi = dataAccessApi;
    }

    public async IAsyncEnumerable<CalendarWithItems> GetSelectedCalendarsWithItems(System.DateTime from,
        System.DateTime to, ExchangeCalendarTimeline? timeline = null)
    {
        await RefreshTokenIfNeeded(timeline).ConfigureAwait(false);
        
        var calendars = await _dataAccessApi.GetCalendars(_credentials.AccessToken).ConfigureAwait(false);

        var calendarIds = timeline?.SelectedCalendars;
        
        // With no timeline, or a timeline with no selected ids, only calendars flagged IsDefault
        // are read. Otherwise calendars whose Id is in the list are kept, in the order the API
        // returns them. Listed ids that match no calendar are dropped.
        var selectedCalendars = calendarIds.IsNullOrEmpty() 
            ? calendars.Where(x => x.IsDefault).ToList() 
            : calendars.Where(x => calendarIds.Contains(x.Id)).ToList();

        foreach (var calendar in selectedCalendars)
        {
            // All items of one calendar are gathered before it is yielded, so callers get one
            // whole calendar at a time.
            var calendarItems = await GetCalendarItems(calendar.Id, from, to).ToArrayAsync();

            yield return new CalendarWithItems(calendar, calendarItems);
        }

        // No token check happens here, so every calendar in one enumeration uses the token
        // obtained at its start.
        async IAsyncEnumerable<CalendarItem> GetCalendarItems(string calendarId, System.DateTime itemsFrom, System.DateTime itemsTo)
        {
            await foreach (var calendarItem in _dataAccessApi.GetCalendarItemsForCalendar(_credentials.AccessToken, calendarId, itemsFrom, itemsTo).ConfigureAwait(false))
            {
                yield return calendarItem;
            }
        }
    }

    public async Task<Office365CalendarData[]> GetCalendars(ExchangeCalendarTimeline? timeline = null)
    {
        await RefreshTokenIfNeeded(timeline).ConfigureAwait(false);

        var calendars = await _dataAccessApi.GetCalendars(_credentials.AccessToken).ConfigureAwait(false);

        return calendars;
    }

    public async Task<Office365CalendarViewModelItem[]> GetCalendarViewModelItems()
    {
        // No timeline is passed, so a refreshed token is not saved to any timeline.
        var calendars = await GetCalendars().ConfigureAwait(false);

        var viewModelItems = calendars.Select(x => new Office365CalendarViewModelItem
        {
            Id = x.Id,
            Name = x.Name,
            IsChecked = false,
            CalendarColor = ClientColorHelper.FromArgb(x.Color.IsNullOrEmpty()
                ? Office365DefaultCalendarColor.Get()
                : ColorHelper.ToArgb(x.Color))
        });

        return viewModelItems.ToArray();
    }

    public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline? timeline = null)
    {
        await RefreshTokenIfNeeded(timeline).ConfigureAwait(false);

        var timeZoneSetting = await _dataAccessApi.GetCalendarTimeZoneSetting(_credentials.AccessToken).ConfigureAwait(false);

        return timeZoneSetting;
    }

    public DataAccessApi CreateExchangeClient() => _dataAccessApi;

    /// <summary>
    /// The events between from and to of the calendars read without a timeline, in local time.
    /// </summary>
    public List<Office365CalendarEvent> ReadCalendarEvents(DataAccessApi client, DateTime from, DateTime to)
    {
        // Runs without a timeline, so only the default calendars are read, and the caller blocks
        // until all their items are loaded.
        var calendars = GetSelectedCalendarsWithItems(from, to).ToArrayAsync().AsTask().GetAwaiter().GetResult();

        // Graph gives the times in UTC, as no other zone is asked for.
        return calendars.SelectMany(x => x.Items).Select(x => new Office365CalendarEvent
        {
            Subject = x.Subject,
            StartTime = DateTime.SpecifyKind(x.Start.DateTime, DateTimeKind.Utc).ToLocalTime(),
            EndTime = DateTime.SpecifyKind(x.End.DateTime, DateTimeKind.Utc).ToLocalTime(),
            IsCancelled = x.IsCancelled
        }).ToList();
    }

    private async Task RefreshTokenIfNeeded(ExchangeCalendarTimeline? timeline, CancellationToken cancellationToken = default)
    {
        // Example: a token valid until 10:03 is renewed at 10:00, because 10:03 is earlier than
        // 10:05.
        var tokenExpiringIn = TimeSpan.FromMinutes(5);

        if (_credentials.ValidUntilUtc < DateTime.UtcNow + tokenExpiringIn)
        {
            // Without a serialized token cache, a full authentication is done. With one, the token
            // is refreshed silently instead.
            if (_credentials.SerializedTokenCache is null)
            {
                await _office365Authentication.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await _office365Authentication.RefreshTokenSilentlyAsync(false, cancellationToken).ConfigureAwait(false);
            }

            if (timeline is not null)
                SaveSelectedTimelineTokens(timeline);
        }
    }

    private void SaveSelectedTimelineTokens(ExchangeCalendarTimeline item)
    {
        item.AccessToken = _credentials.AccessToken;
        item.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_credentials.ValidUntilUtc);
        // Each token-cache element is cast to int for storage on the timeline.
        item.SerializedTokenCache = _credentials.SerializedTokenCache.Select(x => (int)x).ToArray();
        item.SerializedTokenCacheFormat = _credentials.SerializedTokenCacheFormat;

        // Blocks until the save finishes. The timestamp it returns is then stored on the item.
        var saveResult = _timelinesMessageClient.SaveTimeline(item, CancellationToken.None).Result;

        item.Timestamp = saveResult.Timestamp;
    }
}
