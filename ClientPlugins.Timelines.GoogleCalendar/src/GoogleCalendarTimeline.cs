/*
 * Keeps two timeline settings, a group color and the calendars to show, as entries in the base
 * timeline's Properties, keyed by each property's name.
 */
using System;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar {
	public class GoogleCalendarTimeline: Timeline {
		public int GroupColor {
			get => GetPropertyValueOrDefault<int>(nameof(GroupColor));
			set => Properties[nameof(GroupColor)] = value;
		}
		
		public string[] CalendarsToShow {
			// Getter and setter share the nameof key, so renaming a property changes which stored
			// entry it reads.
			get => GetPropertyValueOrDefault<string[]>(nameof(CalendarsToShow));
			set => Properties[nameof(CalendarsToShow)] = value;
		}

		public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName) {
			
		}
	}
}
