/*
 * Defines an activity timeline that keeps its calendar choice, colour and sign-in token data in
 * the base class's Properties dictionary, one entry per property, keyed by the property's own
 * name.
 */
using Finkit.ManicTime.Plugins.Timelines;
using System;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarTimeline : ActivityTimeline
{
    public int Color
    {
        get => GetPropertyValueOrDefault<int>(nameof(Color));
        // The key comes from nameof, so renaming a property changes the key its value is stored
        // under, and values stored under the old key are no longer read.
        set => Properties[nameof(Color)] = value;
    }

    public string AccessToken
    {
        get => GetPropertyValueOrDefault<string>(nameof(AccessToken));
        set => Properties[nameof(AccessToken)] = value;
    }
    /// <summary>
    /// The token cache is kept as an int array, while Office365Authentication handles its cache as
    /// bytes.
    /// </summary>
    public int[] SerializedTokenCache
    {
        get => GetPropertyValueOrDefault<int[]>(nameof(SerializedTokenCache));
        set => Properties[nameof(SerializedTokenCache)] = value;
    }
    public string ValidUntilUtc
    {
        get => GetPropertyValueOrDefault<string>(nameof(ValidUntilUtc));
        set => Properties[nameof(ValidUntilUtc)] = value;
    }
    /// <summary>
    /// Office365Authentication serializes its cache as MsalV3 and passes that format name along
    /// with the bytes.
    /// </summary>
    public string SerializedTokenCacheFormat
    {
        get => GetPropertyValueOrDefault<string>(nameof(SerializedTokenCacheFormat));
        set => Properties[nameof(SerializedTokenCacheFormat)] = value;
    }
    public string ExchangeCalendarId
    {
        get => GetPropertyValueOrDefault<string>(nameof(ExchangeCalendarId));
        set => Properties[nameof(ExchangeCalendarId)] = value;
    }
    /// <summary>
    /// Holds several calendar identifiers, next to the single ExchangeCalendarId above.
    /// </summary>
    public string[] SelectedCalendars
    {
        get => GetPropertyValueOrDefault<string[]>(nameof(SelectedCalendars));
        set => Properties[nameof(SelectedCalendars)] = value;
    }

    /// <summary>
    /// Only forwards its arguments: this class adds no fields, and every property here is backed by
    /// Properties.
    /// </summary>
    public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName,
        Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName,
        getDefaultDisplayName)
    {
    }
}
