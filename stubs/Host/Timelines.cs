// Stand-in for the host's timeline SDK: timelines, their entities, the registries that calendar
// plug-ins fill, and the factories that make timelines and entities of a registered type.
using System.Collections.Concurrent;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType(string spec, string typeName, Func<string> getName)
    {
        public string Spec { get; } = spec;
        public string TypeName { get; } = typeName;
        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances()
        {
            AllowMultipleInstances = true;
            return this;
        }

        public string GetDefaultDisplayName() => getName();
    }

    public class Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
    {
        public TimelineType TimelineType { get; } = timelineType;
        public string TypeName { get; } = typeName;
        public string GenericTypeName { get; } = genericTypeName;
        public string TimelineKey { get; set; } = Guid.NewGuid().ToString();
        public string SourceTypeName { get; set; } = typeName;
        public string SourceAddress { get; set; }
        public TimeSpan UpdateInterval { get; set; }
        public object Timestamp { get; set; }

        private string _displayName;
        public string DisplayName
        {
            get => _displayName ?? getDefaultDisplayName(this);
            set => _displayName = value;
        }

        /// <summary>The timeline's settings, kept with it.</summary>
        public ConcurrentDictionary<string, object> Properties { get; } = new();

        protected T GetPropertyValueOrDefault<T>(string name) =>
            Properties.TryGetValue(name, out var value) && value is T typed ? typed : default;

        public override string ToString() => DisplayName;
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineFactory(string typeName, Func<Timeline> createTimeline);
        void RegisterTimelineEntityFactory(string typeName, Func<Activity> createActivity);
    }

    /// <summary>Keeps what the plug-ins register and hands it back.</summary>
    public class TimelineTypeRegistry : ITimelineTypeRegistry
    {
        public ConcurrentDictionary<string, TimelineType> TimelineTypes { get; } = new();
        public ConcurrentDictionary<string, Func<Timeline>> TimelineFactories { get; } = new();
        public ConcurrentDictionary<string, Func<Activity>> EntityFactories { get; } = new();

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.TypeName] = timelineType;
        public void RegisterTimelineFactory(string typeName, Func<Timeline> createTimeline) => TimelineFactories[typeName] = createTimeline;
        public void RegisterTimelineEntityFactory(string typeName, Func<Activity> createActivity) => EntityFactories[typeName] = createActivity;
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity
    {
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public string DetailsDescription { get; set; }
        public string TooltipDescription { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
        public bool IsActive { get; set; } = true;
        public virtual Group Group { get; set; }
        public Timeline Timeline { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public string GroupId { get; set; } = Guid.NewGuid().ToString("N");
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public int Color { get; set; }
        public string SourceId { get; set; }
        public Timeline Timeline { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
        public string DisplayName { get; set; }
    }
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    /// <summary>An activity of a timeline whose activities each belong to one group.</summary>
    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins
{
    using Finkit.ManicTime.Client.Plugins;

    public enum SourceTypeCategory
    {
        Offline,
        Online
    }

    public class SourceType(string typeName, Func<string> getName, SourceTypeCategory category)
    {
        public string TypeName { get; } = typeName;
        public SourceTypeCategory Category { get; } = category;
        public string HelpTopic { get; private set; }
        public string Icon32Path { get; private set; }
        public Func<string> GetName { get; } = getName;
        public Func<string> GetDescription { get; private set; }

        public SourceType WithHelpTopic(string helpTopic) { HelpTopic = helpTopic; return this; }
        public SourceType WithIcon32Path(string path) { Icon32Path = path; return this; }
        public SourceType WithGetDescription(Func<string> getDescription) { GetDescription = getDescription; return this; }
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);
        void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader);
        void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher);
        void RegisterAddTimelineViewModelFactory<T>(string sourceTypeName, Func<T> createViewModel);
    }

    /// <summary>Keeps what the plug-ins register and hands it back.</summary>
    public class SourceTypeRegistry : ISourceTypeRegistry
    {
        public ConcurrentDictionary<string, SourceType> SourceTypes { get; } = new();
        public ConcurrentDictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();
        public ConcurrentDictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();
        public ConcurrentDictionary<string, Func<object>> AddTimelineViewModelFactories { get; } = new();

        public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.TypeName] = sourceType;
        public void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader) => DayViewLoaders[sourceTypeName] = loader;
        public void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher) => ActivityFetchers[sourceTypeName] = fetcher;
        public void RegisterAddTimelineViewModelFactory<T>(string sourceTypeName, Func<T> createViewModel) =>
            AddTimelineViewModelFactories[sourceTypeName] = () => createViewModel();
    }

    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : class;
    }

    /// <summary>Makes groups, and activities of the kind that the timeline's type registered.</summary>
    public class TimelineEntityFactory(TimelineTypeRegistry registry) : ITimelineEntityFactory
    {
        public T Create<T>(Timeline timeline) where T : class
        {
            if (typeof(T) == typeof(Group))
                return new Group { Timeline = timeline } as T;
            var activity = registry.EntityFactories.TryGetValue(timeline.TypeName, out var create) ? create() : new Activity();
            activity.Timeline = timeline;
            return activity as T;
        }
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    using Finkit.ManicTime.Shared.ManicTimeGrammar;

    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    using Finkit.ManicTime.Plugins.Folders;

    public class DayViewLoadResult(Activity[] activities, Folder[] folders, object timestamp)
    {
        public Activity[] Activities { get; } = activities;
        public Folder[] Folders { get; } = folders;
        public object Timestamp { get; } = timestamp;
    }

    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
    /// <summary>Which fields of an entry a query's text is matched against.</summary>
    public enum Field
    {
        Any,
        Name,
        Group,
        Description
    }

    public enum DefaultNodeBehavior
    {
        None,
        Expanded,
        Collapsed
    }
}

namespace Finkit.ManicTime.Common.Core
{
    public interface ITimelineFactory
    {
        Timeline Create(string timelineTypeName, string displayName);
    }

    /// <summary>Makes a timeline through the factory that its type registered.</summary>
    public class TimelineFactory(TimelineTypeRegistry registry) : ITimelineFactory
    {
        public Timeline Create(string timelineTypeName, string displayName)
        {
            var timeline = registry.TimelineFactories[timelineTypeName]();
            if (!string.IsNullOrEmpty(displayName))
                timeline.DisplayName = displayName;
            return timeline;
        }
    }
}
