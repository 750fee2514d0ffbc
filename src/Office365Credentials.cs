using Microsoft.Identity.Client;
using System;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Authentication credentials for Office 365 which are reused by timeline instances.
    /// </summary>
    public class Office365Credentials
    {
        /// <summary>
        /// Date until which the <see cref="AccessToken"/> is valid.
        /// </summary>
        internal DateTimeOffset ValidUntilUtc { get; private set; }

        /// <summary>
        /// Generated access token of the Office 365 reader application.
        /// </summary>
        internal string AccessToken { get; private set; }

        /// <summary>
        /// Email address of the Office 365 user who generated the <see cref="AccessToken"/> via OAuth2.
        /// </summary>
        internal string Email { get; private set; }

        /// <summary>
        /// Raw form of <see cref="Microsoft.Identity.Client.TokenCache"/> serialized using the Microsoft's MSAL serializer.
        /// </summary>
        internal byte[] SerializedTokenCache { get; private set; }

        /// <summary>
        /// Format of the serialized token cache.
        /// </summary>
        internal string SerializedTokenCacheFormat { get; private set; }

        /// <inheritdoc cref="Office365Credentials" />
        public Office365Credentials(
            DateTimeOffset validUntilUtc, string accessToken, string email, byte[] serializedTokenCache)
        {
            // The cache format is not set by this constructor and stays null until one of the
            // setters runs.
            ValidUntilUtc = validUntilUtc;
            AccessToken = accessToken;
            SerializedTokenCache = serializedTokenCache;
            Email = email;
        }

        /// <inheritdoc cref="Office365Credentials" />
        public Office365Credentials() { }

        /// <summary>
        /// Sets all access credentials from the given timeline options.
        /// </summary>
        /// <param name="timeline">Reference to the timeline containing the credentials.</param>
        public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
        {
            // A stored value that cannot be parsed falls back to MinValue, the earliest possible
            // date, so the token always reads as already expired.
            try { ValidUntilUtc = DateTimeOffset.Parse(timeline.ValidUntilUtc); }
            catch (FormatException) { ValidUntilUtc = DateTimeOffset.MinValue; }
            // Email is not read from the timeline options and keeps whatever value it already had.
            AccessToken = timeline.AccessToken;
            // Each stored element is cast to a byte and copied into a new array, so later changes
            // to the timeline's list do not reach this array.
            SerializedTokenCache = timeline.SerializedTokenCache.Select(i => (byte)i).ToArray();
            SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
        }

        /// <summary>
        /// Sets all access credentials from the authentication result and TokenCache serialization.
        /// </summary>
        /// <param name="authResult">Authentication result from MSAL PublicClientApplication.</param>
        /// <param name="serializedTokenCache">TokenCache serialized via the MSAL's serializer.</param>
        /// <param name="serializedTokenCacheFormat">Format of the serialized TokenCache (via MSAL seralizer).</param>
        public void SetGlobalCredentials(
            AuthenticationResult authResult, byte[] serializedTokenCache, string serializedTokenCacheFormat)
        {
            // The expiry is converted to UTC without changing the instant, for example 10:00 at
            // +02:00 becomes 08:00 at +00:00.
            ValidUntilUtc = authResult.ExpiresOn.ToUniversalTime();
            // The signed-in account's username is used as the e-mail address.
            Email = authResult.Account.Username;
            SerializedTokenCacheFormat = serializedTokenCacheFormat;
            SerializedTokenCache = serializedTokenCache;
            AccessToken = authResult.AccessToken;
        }
    }
}
