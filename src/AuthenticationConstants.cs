/*
 * Holds the app's client ID, redirect URI and the Microsoft Graph permission scopes used when
 * signing in.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class AuthenticationConstants
    {
        public const string ClientId = "YOUR_CLIENT_ID";
        public const string ReplyUri = "http://localhost";

        public static string[] GraphScopes =
            { "Calendars.Read.Shared", "User.Read", "MailboxSettings.ReadWrite", "MailboxSettings.Read" };
    }
}
