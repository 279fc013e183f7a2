/*
 * Defines the timeline model for Outlook calendars, keeping the chosen calendars and the category
 * flag in the base timeline's Properties dictionary rather than in fields.
 */
using Finkit.ManicTime.Plugins.Timelines;
using System;
using System.Collections.Generic;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendar
    {
        public string Name { get; set; }

        public int Color { get; set; }

        public string? OutlookCalendarId { get; set; }
    }

    public class OutlookCalendarTimeline : Timeline
    {
        public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }

        public List<OutlookCalendar> OutlookCalendars
        {
            // When nothing is stored, the getter writes a new empty list through the setter, so
            // later changes to the returned list stay in Properties.
            get => GetPropertyValueOrDefault<List<OutlookCalendar>>(nameof(OutlookCalendars)) ?? (OutlookCalendars = new());
            set => Properties[nameof(OutlookCalendars)] = value;
        }

        public bool UseCategories
        {
            // A missing value defaults to true, and that default is stored.
            get => GetPropertyValueOrDefault<bool?>(nameof(UseCategories)) ?? (UseCategories = true);
            set => Properties[nameof(UseCategories)] = value;
        }
    }
}
