/*
 * Sends GET requests with the bearer token and decodes JSON with the web defaults, so camelCase
 * names match case-insensitively. Events come from calendarView a page at a time, following
 * @odata.nextLink until a page lacks one, so a caller that stops iterating early sends no more
 * requests. A non-success status throws HttpRequestException.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar;

/// <summary>
/// Reads calendars, their events and the mailbox time zone from Microsoft Graph v1.0 with the
/// given bearer token. The GRAPH_BASE_ADDRESS environment variable points it at another address.
/// </summary>
public class DataAccessApi
{
    private const string DefaultBaseAddress = "https://graph.microsoft.com/v1.0";
    /// <summary>
    /// One HttpClient is shared by all instances and calls.
    /// </summary>
    private static readonly HttpClient Http = new();
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Read once per instance; the trailing slash is trimmed so paths starting with a slash join
    /// cleanly.
    /// </summary>
    private readonly string _baseAddress =
        (Environment.GetEnvironmentVariable("GRAPH_BASE_ADDRESS") ?? DefaultBaseAddress).TrimEnd('/');

    public async Task<Office365CalendarData[]> GetCalendars(string token) =>
        (await Get<Page<Office365CalendarData>>(token, $"{_baseAddress}/me/calendars").ConfigureAwait(false)).Value;

    /// <summary>The events that overlap from..to, read a page at a time.</summary>
    public async IAsyncEnumerable<CalendarItem> GetCalendarItemsForCalendar(string token, string calendarId,
        DateTime from, DateTime to)
    {
        // Both ends are turned to UTC and written in round-trip form ending in Z; a DateTime of
        // Kind Unspecified is taken as local time by ToUniversalTime.
        string? address = $"{_baseAddress}/me/calendars/{Uri.EscapeDataString(calendarId)}/calendarView" +
                          $"?startDateTime={Uri.EscapeDataString(from.ToUniversalTime().ToString("o"))}" +
                          $"&endDateTime={Uri.EscapeDataString(to.ToUniversalTime().ToString("o"))}";
        while (address != null)
        {
            var page = await Get<Page<CalendarItem>>(token, address).ConfigureAwait(false);
            foreach (var item in page.Value)
                yield return item;
            // NextLink is a full address and is used as is; null ends the loop.
            address = page.NextLink;
        }
    }

    public Task<Office365TimeZone> GetCalendarTimeZoneSetting(string token) =>
        Get<Office365TimeZone>(token, $"{_baseAddress}/me/mailboxSettings/timeZone");

    private static async Task<T> Get<T>(string token, string address)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, address);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await Http.SendAsync(request).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<T>(JsonOptions).ConfigureAwait(false))!;
    }

    private class Page<T>
    {
        public T[] Value { get; set; } = [];

        [JsonPropertyName("@odata.nextLink")]
        public string? NextLink { get; set; }
    }
}
