/*
 * Holds an Office 365 access token, account email, UTC expiry and serialized token cache, filled
 * either from an MSAL AuthenticationResult after sign-in or from values stored on a timeline. Each
 * setter overwrites only the fields it assigns, and the argument constructor leaves the cache
 * format null.
 */
using System;
using System.Linq;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Credentials
    {
        /// <summary>
        /// Valid until (UTC).
        /// </summary>
        internal DateTimeOffset ValidUntil { get; private set; }
        internal string AccessToken { get; private set; }
        internal string Email { get; private set; }
        internal byte[] SerializedTokenCache { get; private set; }
        internal string SerializedTokenCacheFormat { get; private set; }

        public Office365Credentials(DateTimeOffset validUntilUtc, string accessToken, string email, byte[] serializedTokenCache)
        {
            ValidUntil = validUntilUtc;
            AccessToken = accessToken;
            Email = email;
            SerializedTokenCache = serializedTokenCache;
        }

        public Office365Credentials()
        {
        }

        public void SetGlobalCredentials(AuthenticationResult authResult, byte[] serializedTokenCache,
            string serializedTokenCacheFormat)
        {
            // Converted to UTC so ValidUntil keeps its documented UTC meaning whatever offset
            // ExpiresOn carries.
            ValidUntil = authResult.ExpiresOn.ToUniversalTime();
            Email = authResult.Account.Username;
            AccessToken = authResult.AccessToken;
            SerializedTokenCache = serializedTokenCache;
            SerializedTokenCacheFormat = serializedTokenCacheFormat;
        }

        public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
        {
            try
            {
                ValidUntil = DateTimeOffset.Parse(timeline.ValidUntilUtc);
            }
            catch (FormatException)
            {
                // An unparsable expiry falls back to the earliest representable time rather than
                // failing the load.
                ValidUntil = DateTimeOffset.MinValue;
            }
            // Email is not assigned here, so it keeps any earlier value.
            AccessToken = timeline.AccessToken;
            // Each stored element is cast down to a byte; a null cache stays null.
            SerializedTokenCache = timeline.SerializedTokenCache?.Select(value => (byte)value).ToArray();
            SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
        }
    }
}
