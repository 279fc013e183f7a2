using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Client.Timelines.Messaging;
using Oblatix.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using Office365TimeZone = ManicTime.Office365Calendar.Models.Office365TimeZone;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Reads calendar data for a timeline, renewing the shared credentials first when they are
    /// about to expire.
    /// </summary>
    public class Office365CalendarService
    {
        private readonly Office365Authentication _authentication;
        private readonly Office365Credentials _credentials;
        private readonly TimelinesMessageClient _timelinesMessageClient;
        private readonly DataAccessApi _dataAccessApi;

        public Office365CalendarService(Office365Credentials globCredentials, Office365Authentication authentication, TimelinesMessageClient timelinesMessageClient, DataAccessApi dataAccessApi)
        {
            _credentials = globCredentials;
            _authentication = authentication;
            _timelinesMessageClient = timelinesMessageClient;
            _dataAccessApi = dataAccessApi;
        }

        public async Task<CalendarItem[]> GetCalendarItems(DateTime from, DateTime to, ExchangeCalendarTimeline timeline = null)
        {
            await ValidateCredentials(timeline).ConfigureAwait(false);
            return await _dataAccessApi.GetCalendarItems(_credentials.AccessToken, from, to).ConfigureAwait(false);
        }

        public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline timeline = null)
        {
            await ValidateCredentials(timeline).ConfigureAwait(false);
            return await _dataAccessApi.GetCalendarTimeZoneSetting(_credentials.AccessToken).ConfigureAwait(false);
        }

        private async Task ValidateCredentials(ExchangeCalendarTimeline timeline, CancellationToken cancellationToken = default)
        {
            // Renews when fewer than two minutes remain, so a token cannot lapse between this
            // check and the calendar request that follows.
            if (_credentials.ValidUntil < DateTime.UtcNow.AddMinutes(2))
            {
                // With no cached token there is nothing to renew silently, so the user must sign
                // in interactively.
                if (_credentials.SerializedTokenCache == null)
                {
                    await _authentication.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    await _authentication.RefreshTokenSilentlyAsync(false, cancellationToken).ConfigureAwait(false);
                }

                // Without a timeline the renewed token stays only in the shared credentials and
                // nothing is saved.
                if (timeline != null)
                {
                    UpdateTimelineCredentials(timeline);
                }
            }
        }

        private void UpdateTimelineCredentials(ExchangeCalendarTimeline timeline)
        {
            timeline.AccessToken = _credentials.AccessToken;
            timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_credentials.ValidUntil);
            // Stored on the timeline as an int array, one element per cached item.
            timeline.SerializedTokenCache = _credentials.SerializedTokenCache
                .Select(x => (int)x)
                .ToArray();
            // Blocks until the save finishes; the timestamp from the saved copy is kept so the
            // next save is based on it.
            var tl = _timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;
            timeline.Timestamp = tl.Timestamp;
            // Set after the save, so the saved copy carries the format that was on the timeline
            // before.
            timeline.SerializedTokenCacheFormat = _credentials.SerializedTokenCacheFormat;
        }
    }
}
