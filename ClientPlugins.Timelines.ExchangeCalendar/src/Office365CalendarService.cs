/*
 * Reads calendar entries for an Exchange calendar timeline through an Office 365 data API and
 * filters them by day, parent group and a text query. The day-based overload walks days newest
 * first, turns each day number into a start and end time shifted by the day-start setting, and
 * calls the DateTime overload. That overload loads the timeline's stored token into the shared
 * credentials object, runs the importer with this service passed along, and filters the result.
 * GetCalendarItems and GetTimezoneSetting renew the shared token when it is close to expiry, save
 * the new token onto the timeline, and then read the token for the API call.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Client.Timelines.Messaging;
using Oblatix.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using Office365TimeZone = ManicTime.Office365Calendar.Models.Office365TimeZone;
using System.Collections.Generic;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365CalendarService
    {
        private readonly Office365Authentication _authentication;
        /// <summary>
        /// Shared, mutable credentials: overwritten from the timeline before each import and
        /// renewed in ValidateCredentials; the API calls always read AccessToken from here.
        /// </summary>
        private readonly Office365Credentials _credentials;
        private readonly TimelinesMessageClient _timelinesMessageClient;
        private readonly DataAccessApi _dataAccessApi;
        private readonly IPE _ipe;
        private readonly GlobalAppSettings _globalAppSettings;

        public Office365CalendarService(Office365Credentials globCredentials, Office365Authentication authentication, TimelinesMessageClient timelinesMessageClient, DataAccessApi dataAccessApi, IPE ipe, GlobalAppSettings globalAppSettings)
        {
            _ipe = ipe;
            _globalAppSettings = globalAppSettings;
            _credentials = globCredentials;
            _authentication = authentication;
            _timelinesMessageClient = timelinesMessageClient;
            _dataAccessApi = dataAccessApi;
        }

        /// <summary>
        /// The timeline's entries of each day from startDate to endDate, newest day first, that
        /// match the query.
        /// </summary>
        public IEnumerable<Activity> EnumerateCalendarEntries(Timeline timeline, Func<Group> createGroup, Func<Activity> createActivity, int startDate, int endDate, string query, Field field, Group parentGroup, DefaultNodeBehavior defaultNodeBehavior)
        {
            // Read once, when enumeration starts, so every day in the range uses the same shift.
            TimeSpan dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
            // Days run from endDate down to startDate, so startDate 10 and endDate 12 yield days
            // 12, 11, 10; if startDate is greater than endDate, nothing is yielded.
            for (int day = endDate; day >= startDate; day--)
            {
                DateTime from = day.AsStartDateTime(dayStartShift);
                DateTime to = day.AsEndDateTime(dayStartShift);
                // Only the entries that overlap the day, as the day view keeps them.
                foreach (Activity activity in EnumerateCalendarEntries(timeline, createGroup, createActivity, from, to, query, field, parentGroup, defaultNodeBehavior)
                    .Where(a => a.StartTime < to && a.EndTime > from))
                {
                    yield return activity;
                }
            }
        }

        /// <summary>
        /// The timeline's entries between from and to that match the query's text in the given
        /// field (any field for Field.Any), under parentGroup, or at the top level when it is null.
        /// </summary>
        public IEnumerable<Activity> EnumerateCalendarEntries(Timeline timeline, Func<Group> createGroup, Func<Activity> createActivity, DateTime from, DateTime to, string query, Field field, Group parentGroup, DefaultNodeBehavior defaultNodeBehavior)
        {
            // Throws InvalidCastException for any timeline that is not an
            // ExchangeCalendarTimeline.
            var exchangeCalendarTimeline = (ExchangeCalendarTimeline)timeline;
            // The token stored on the timeline is the one to read with, and to renew when it runs out.
            if (exchangeCalendarTimeline.AccessToken != null)
            {
                _credentials.SetGlobalCredentialsFromTimelineOptions(exchangeCalendarTimeline);
            }

            // GetEvents runs at call time and builds the full array; a null createGroup is
            // replaced by a factory for plain Group objects.
            Activity[] activities = ExchangeCalendarImporter.GetEvents(exchangeCalendarTimeline, createGroup ?? (() => new Group()), createActivity, from, to, this,
                _ipe.Decrypt, _globalAppSettings.GetSnapshot().GetDayStartShift());
            // Groups are compared by DisplayKey, so an activity with no group is dropped whenever
            // parentGroup is given.
            return activities.Where(a => (parentGroup == null || a.Group?.DisplayKey == parentGroup.DisplayKey) && Matches(a, query, field));
        }

        private static bool Matches(Activity activity, string query, Field field)
        {
            // A null text never matches; the comparison ignores case under the current culture.
            bool Contains(string text) => text != null && text.Contains(query, StringComparison.CurrentCultureIgnoreCase);

            // A null or empty query matches everything and also keeps Contains from running with a
            // null query. For query "sync" and Field.Group, only the group name is checked, so a
            // group named "Weekly Sync" matches.
            return string.IsNullOrEmpty(query)
                || ((field == Field.Any || field == Field.Name) && Contains(activity.DisplayName))
                || ((field == Field.Any || field == Field.Group) && Contains(activity.Group?.DisplayName))
                || ((field == Field.Any || field == Field.Description) && Contains(activity.DetailsDescription));
        }

        public async Task<CalendarItem[]> GetCalendarItems(DateTime from, DateTime to, ExchangeCalendarTimeline timeline = null)
        {
            // Validation comes first because it may replace _credentials.AccessToken, which is
            // read on the next line.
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
            // Renews when less than two minutes are left: a token valid until 10:01 is renewed at
            // 10:00. With no token cache, a full authentication runs; otherwise a silent refresh
            // runs. Both callers here use the default cancellation token.
            if (_credentials.ValidUntil < DateTime.UtcNow.AddMinutes(2))
            {
                if (_credentials.SerializedTokenCache == null)
                {
                    await _authentication.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    await _authentication.RefreshTokenSilentlyAsync(false, cancellationToken).ConfigureAwait(false);
                }

                // With no timeline, the renewed token lives only in the shared credentials.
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
            // The cache is stored on the timeline as an int array, one element per source element.
            timeline.SerializedTokenCache = _credentials.SerializedTokenCache
                .Select(x => (int)x)
                .ToArray();
            // Set before the save, so the saved copy carries the format of the cache it holds.
            timeline.SerializedTokenCacheFormat = _credentials.SerializedTokenCacheFormat;
            // Blocks on the save; the returned Timestamp is copied back so the in-memory timeline
            // matches the saved one.
            var tl = _timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;
            timeline.Timestamp = tl.Timestamp;
        }
    }
}
