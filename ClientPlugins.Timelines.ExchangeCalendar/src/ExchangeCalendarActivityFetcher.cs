/*
 * Streams calendar activities for one timeline by handing the calendar service two factory
 * callbacks, so every group and activity it builds comes from the timeline entity factory and
 * belongs to that timeline. Group creation is offered only when GetGroupByField yields a field for
 * the timeline. The constructor only stores its dependencies for later calls.
 */
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// The <see cref="ExchangeCalendarActivityFetcher"/> class implements fetching entries from the plugin data source.
    /// </summary>
    public partial class ExchangeCalendarActivityFetcher : Finkit.ManicTime.Client.Plugins.IActivityFetcher
    {
        /// <summary>
        /// Creates the Group and Activity objects tied to a given timeline; Enumerate reaches it
        /// only through the lambdas it builds.
        /// </summary>
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalendarService;
        private readonly Finkit.ManicTime.Common.Servers.Repositories.IPE _ipe;
        private readonly Finkit.ManicTime.Shared.AppSettings.GlobalAppSettings _globalAppSettings;

        public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalendarService, Finkit.ManicTime.Common.Servers.Repositories.IPE ipe, Finkit.ManicTime.Shared.AppSettings.GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _credentials = credentials;
            _office365CalendarService = office365CalendarService;
            _ipe = ipe;
            _globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// Iterator method: nothing runs until the caller starts enumerating, including the
        /// group-by lookup, and each new enumeration calls the service again.
        /// </summary>
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            #region query handling - creating groups
            Field? groupByField = GetGroupByField(timeline);
            // A null callback tells the service that no grouping applies; the lambda captures
            // timeline, so each created group belongs to it.
            Func<Group>? createGroup = groupByField is not null ? () => _timelineEntityFactory.Create<Group>(timeline) : default(Func<Group>?);
            #endregion

            #region query handling - create activities
            Func<Activity> createActivityEntity = () => _timelineEntityFactory.Create<Activity>(timeline);
            #endregion

            // The query always starts at the root (parentGroup null) and matches Field.Any, and
            // activities are yielded one at a time as the service produces them.
            foreach (Activity activity in _office365CalendarService.EnumerateCalendarEntries(timeline, createGroup, createActivityEntity, startDate, endDate, query, Field.Any, parentGroup: null, defaultNodeBehavior))
            {
                yield return activity;
            }
        }
    }
}
