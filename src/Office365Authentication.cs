/*
 * Gets Microsoft identity tokens through MSAL and passes each result, together with the serialized
 * token cache, to the shared Office365Credentials. A refresh loads the stored cache bytes, loads
 * them into a new MSAL client before reading its accounts, and tries a silent token for the first
 * account. When MSAL requires user interaction, or when the caller asks, it uses an interactive
 * sign-in instead. The tokenCache field links the cache callbacks to SetGlobalCredentials.
 */
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Authentication
    {
        private readonly Office365Credentials globalCredentials;
        /// <summary>
        /// Carries serialized cache bytes between the MSAL callbacks and the credentials, and keeps
        /// its previous value when a call leaves the cache unchanged.
        /// </summary>
        private byte[] tokenCache;
        private const string tokenCacheFormat = "MsalV3";

        public Office365Authentication(Office365Credentials globalCredentials)
        {
            this.globalCredentials = globalCredentials;
        }

        public async Task AuthenticateAsync(CancellationToken cancellationToken)
        {
            IPublicClientApplication app = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
                .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true)
                .WithRedirectUri(AuthenticationConstants.ReplyUri)
                .Build();
            
            // Only the after-access hook is set, so this client starts with an empty cache.
            app.UserTokenCache.SetAfterAccess(AfterAccessNotification);
            var result = await app.AcquireTokenInteractive(AuthenticationConstants.GraphScopes)
                .ExecuteAsync(cancellationToken);
            
            globalCredentials.SetGlobalCredentials(result, tokenCache, tokenCacheFormat);
        }
        
        public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
        {
            try
            {
                // Loaded first so that, if the cache does not change, the same bytes are stored
                // again with the new result.
                tokenCache = globalCredentials.SerializedTokenCache;
                if (shouldAuthenticate)
                {
                    await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                    return;
                }
                
                IPublicClientApplication app = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
                    .WithRedirectUri(AuthenticationConstants.ReplyUri)
                    .Build();
                
                app.UserTokenCache.SetBeforeAccess(BeforeAccessNotification);
                var accounts = await app.GetAccountsAsync().ConfigureAwait(false);

                app.UserTokenCache.SetAfterAccess(AfterAccessNotification);
                // If the cache holds no account, FirstOrDefault passes null and MSAL throws
                // MsalUiRequiredException, which leads to the interactive fallback.
                var result = await app.AcquireTokenSilent(AuthenticationConstants.GraphScopes, accounts.FirstOrDefault())
                    .ExecuteAsync();

                globalCredentials.SetGlobalCredentials(result, tokenCache, tokenCacheFormat);
            }
            catch (MsalUiRequiredException)
            {
                await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (System.Exception ex)
            {
                // Other failures in the try block, including a sign-in the caller asked for, are
                // only logged. A failure in the fallback sign-in above is not caught here and
                // reaches the caller.
                ApplicationLog.WriteError(ex);
            }
        }

        void BeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            if (tokenCache != null)
            {
                try
                {
                    // Passing false merges the stored bytes into the cache instead of clearing it
                    // first.
                    args.TokenCache.DeserializeMsalV3(tokenCache, false);
                }
                catch (System.Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                    
                    try
                    {
                        // Try previous format because of backwards compatibility issues
                        args.TokenCache.DeserializeAdalV3(tokenCache);
                    }
                    catch (System.Exception ex2)
                    {
                        ApplicationLog.WriteError(ex2);
                    }
                }
                
            }
        }

        void AfterAccessNotification(TokenCacheNotificationArgs args)
        {
            // Serializing only on change leaves tokenCache as it was when MSAL only read the
            // cache.
            if (args.HasStateChanged)
            {
                tokenCache = args.TokenCache.SerializeMsalV3();
            }
        }
    }
}
