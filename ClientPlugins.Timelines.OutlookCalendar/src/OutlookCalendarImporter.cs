/*
 * Reads appointments from Outlook through late-bound COM reflection and turns them into ManicTime
 * activities, and also lists the calendar folders a user can choose from. GetEvents attaches to a
 * running Outlook instance or starts one, builds one group per Outlook category, then for each
 * requested calendar restricts its items to the from–to window. It clips timed appointments to
 * that window and gives each activity a group, taken either from its first category or from its
 * subject. GetAllCalendarFolders walks the folder tree through the recursive getFolderContent,
 * collecting folders whose default item type is appointments, each with a slash-joined path and
 * its entry ID. COM objects are released with Marshal.ReleaseComObject as each is finished with,
 * and the application object is released in a finally block.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public static class OutlookCalendarImporter
    {
        /// <summary>
        /// Returns activities for appointments that overlap from..to across the given calendars. An
        /// empty calendar list still connects to Outlook and builds the category groups, but it
        /// yields an empty array. dayStartShift is used only to test all-day events against the
        /// shifted start of the from day.
        /// </summary>
        public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories,
            Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to,
            TimeSpan dayStartShift)
        {
            object outlookApplication = null;
            try
            {
                try
                {
                    // Attaching to an already running instance is tried first; a COMException here
                    // is logged, and a new instance is created instead.
                    outlookApplication = MarshalEx.GetActiveObject("Outlook.Application");
                }
                catch (COMException e)
                {
                    ApplicationLog.WriteError(e);

                    outlookApplication = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
                }

                // Session is used later only for GetFolderFromID, when a calendar carries an
                // explicit ID.
                var session = outlookApplication.GetType()
                    .InvokeMember(
                        "Session",
                        BindingFlags.GetProperty,
                        null,
                        outlookApplication,
                        Array.Empty<object>());

                var newActivities = new List<Activity>();
                // Shared by all calendars: it holds one group per category plus the current
                // calendar's default group, so a category maps to the same Group object in every
                // calendar.
                var allGroups = new OutlookGroups();
                var olNamespace = outlookApplication.GetType()
                    .InvokeMember(
                        "GetNamespace",
                        BindingFlags.InvokeMethod,
                        null,
                        outlookApplication,
                        new object[] { "MAPI" });

                // If enumerating categories fails with a COMException, allGroups gets no category
                // groups, so with useCategories set every activity falls back to its calendar's
                // default group.
                try
                {
                    var categories = (IEnumerable)olNamespace.GetType()
                        .InvokeMember(
                            "Categories",
                            BindingFlags.GetProperty,
                            null,
                            olNamespace,
                            Array.Empty<object>());

                    foreach (var olCategory in categories)
                    {
                        var group = getNewGroup();
                        {
                            // The category name serves as display name, display key and source ID;
                            // GetGroup later matches an appointment's first category against this
                            // DisplayName by exact comparison.
                            group.DisplayName = olCategory.GetType().InvokeMember("Name",
                                BindingFlags.GetProperty,
                                null,
                                olCategory,
                                Array.Empty<object>()).ToString();
                            group.DisplayKey = group.DisplayName;
                            // MapOutlookColorToColor throws ArgumentOutOfRangeException for values
                            // outside 0–25, and that exception is not a COMException, so the catch
                            // below does not absorb it.
                            group.Color = OutlookGroups.MapOutlookColorToColor((int)olCategory.GetType()
                                .InvokeMember(
                                    "Color",
                                    BindingFlags.GetProperty,
                                    null,
                                    olCategory,
                                    Array.Empty<object>()));
                            group.SourceId = group.DisplayName;
                        }
                        allGroups.Add(group);
                    }
                    Marshal.ReleaseComObject(categories);
                }
                catch (COMException)
                {
                    //Couldn't enumerate categories, ignore and proceed with default
                }

                // Restrict filter keeping items that start no later than to and end no earlier
                // than from, that is, items that overlap the window. Dates are written with the
                // "g" pattern of the current culture. Example: with from 09:00 and to 17:00, an
                // appointment from 16:30 to 18:00 passes.
                string filterEvent = "[Start] <= \"" + to.ToString("g") + "\" AND [End] >= \"" + from.ToString("g") + "\"";

                foreach (var calendar in outlookCalendars)
                {
                    object calendarObject;
                    // A null ID selects the user's default calendar folder; otherwise the folder
                    // is looked up by its entry ID through the session.
                    if (calendar.OutlookCalendarId == null)
                    {
                        // olFolderCalendar = 9
                        calendarObject =
                            olNamespace.GetType()
                                .InvokeMember(
                                    "GetDefaultFolder",
                                    BindingFlags.InvokeMethod,
                                    null,
                                    olNamespace,
                                    new object[] { 9 });
                    }
                    else
                    {
                        calendarObject =
                            session.GetType()
                                .InvokeMember(
                                    "GetFolderFromID",
                                    BindingFlags.InvokeMethod,
                                    null,
                                    session,
                                    new object[] { calendar.OutlookCalendarId });
                    }

                    var items = calendarObject.GetType().InvokeMember(
                        "Items",
                        BindingFlags.InvokeMethod,
                        null,
                        calendarObject,
                        null);

                    // Each calendar gets a fresh group named and coloured after it, which becomes
                    // the fallback for its appointments with no category or an unknown one. Its
                    // SourceId is null for the default calendar.
                    var group = getNewGroup();
                    {
                        group.DisplayName = calendar.Name;
                        group.DisplayKey = group.DisplayName;
                        group.Color = calendar.Color;
                        group.SourceId = calendar.OutlookCalendarId;
                    }

                    // Replaces the previous calendar's default group inside allGroups, so the
                    // uncategorised appointments of each calendar land in that calendar's own
                    // group.
                    allGroups.SetDefaultGroup(group);

                    // Outlook expands recurring series into single occurrences only when the items
                    // are sorted by Start and IncludeRecurrences is set. Both must come before
                    // Restrict for the filtered collection to contain occurrences.
                    items.GetType().InvokeMember(
                        "Sort", BindingFlags.InvokeMethod, null, items, new object[] { "[Start]", false });

                    items.GetType().InvokeMember(
                        "IncludeRecurrences", BindingFlags.SetProperty, null, items, new object[] { true });

                    var restrictedItems = items.GetType().InvokeMember(
                        "Restrict", BindingFlags.InvokeMethod, null, items, new object[] { filterEvent });

                    // GetFirst and GetNext walk the restricted collection and return null after
                    // the last item, which ends the loop.
                    var appointment = restrictedItems.GetType().InvokeMember(
                        "GetFirst", BindingFlags.InvokeMethod, null, restrictedItems, null);

                    // Scoped to one calendar and keyed by lowercased subject, so "Standup" and
                    // "standup" share one group, named after whichever came first. The same
                    // subject in another calendar gets a new group object.
                    var groupsBySubject = new Dictionary<string, Group>();

                    while (appointment != null)
                    {
                        DateTime startTime = (DateTime)appointment.GetType().InvokeMember(
                            "Start", BindingFlags.GetProperty, null, appointment, null);

                        DateTime endTime = (DateTime)appointment.GetType().InvokeMember(
                            "End", BindingFlags.GetProperty, null, appointment, null);

                        bool isAllDayEvent = (bool)appointment.GetType().InvokeMember(
                            "AllDayEvent", BindingFlags.GetProperty, null, appointment, null);

                        // Timed appointments are checked again for overlap with the window and for
                        // positive length, so zero-length ones are dropped. All-day events are
                        // kept only when their unshifted start falls on or before the shifted
                        // start of the from day.
                        if (
                            (!isAllDayEvent &&
                             startTime <= to && endTime >= from &&
                             startTime < endTime) ||
                            // NOTE: Some appointments might return incorrect start date in the month grid, while looping through appointments. 
                            // Skipping such appointments, even though they might be appointments for this month,
                            // as they will be processed when looping through events of the month when they really take place.
                            (isAllDayEvent &&
                             DateTimeHelper.FromUnshiftedDateTime(startTime) <= from.AsStartDate(dayStartShift)))
                        {
                            string appointmentSubject = appointment.GetType().InvokeMember(
                                "Subject", BindingFlags.GetProperty, null, appointment, null).ToString();
                            // Location and Body may come back null; EmptyIfNull turns them into
                            // empty strings so the string building below needs no null checks.
                            string appointmentLocation =
                                (appointment.GetType().InvokeMember(
                                        "Location", BindingFlags.GetProperty, null, appointment, null)?.ToString())
                                .EmptyIfNull();
                            string entryId = appointment.GetType().InvokeMember(
                                    "EntryID", BindingFlags.GetProperty, null, appointment, null)
                                .ToString();
                            string appointmentBody =
                                (appointment.GetType().InvokeMember(
                                        "Body", BindingFlags.GetProperty, null, appointment, null)?.ToString())
                                .EmptyIfNull();

                            // Set activity
                            var newActivity = getNewActivity();

                            {
                                newActivity.SourceId = entryId;

                                // Example: subject "Review" with location "Room 2" gives "Review
                                // (Room 2)"; with no location it gives just "Review".
                                newActivity.DisplayName = appointmentSubject + (string.IsNullOrEmpty(appointmentLocation)
                                    ? ""
                                    : " (" + appointmentLocation + ")");

                                string appointmentCategories =
                                    (appointment.GetType().InvokeMember(
                                            "Categories", BindingFlags.GetProperty, null, appointment, null)?.ToString())
                                    .EmptyIfNull();

                                // Raw description: "@location", then the body on a new line; with
                                // no location only the body; with neither, an empty string.
                                // Example: "@Room 2" followed by a newline and "Agenda".
                                newActivity.TooltipDescription = (string.IsNullOrEmpty(appointmentLocation)
                                    ? ""           // nothing
                                    : "@" + appointmentLocation) + (!string.IsNullOrEmpty(appointmentBody)
                                    ? (string.IsNullOrEmpty(appointmentLocation)
                                        ? appointmentBody
                                        : Environment.NewLine +
                                          appointmentBody) // newline
                                    : ""); // nothing

                                // DetailsDescription must be built from the raw text before
                                // TooltipDescription is overwritten with its formatted version in
                                // the next statement.
                                newActivity.DetailsDescription =
                                    newActivity.DisplayName
                                        .GetPluginDetailsDescription(newActivity.TooltipDescription);

                                newActivity.TooltipDescription =
                                    newActivity.DisplayName
                                        .GetPluginTooltipDescription(newActivity.TooltipDescription);

                                if (useCategories)
                                {
                                    // The first of the comma-separated categories picks the group;
                                    // an empty or unknown category falls back to this calendar's
                                    // default group.
                                    newActivity.Group = allGroups.GetGroup(appointmentCategories);
                                }
                                else
                                {
                                    var groupName = appointmentSubject;

                                    if (!groupsBySubject.ContainsKey(groupName.ToLower()))
                                    {
                                        var newGroup = getNewGroup();

                                        newGroup.DisplayName = groupName;
                                        newGroup.DisplayKey = newGroup.DisplayName;
                                        newGroup.Color = RandomColorGenerator.GetRandomColor(groupName);
                                        newGroup.SourceId = groupName;

                                        groupsBySubject.Add(groupName.ToLower(), newGroup);
                                    }

                                    newActivity.Group = groupsBySubject[groupName.ToLower()];
                                }

                                // An all-day event covers the whole requested window and is marked
                                // inactive, while a timed one is clipped to the window. Example:
                                // with window 09:00–17:00, an appointment from 08:00 to 10:00
                                // becomes 09:00–10:00.
                                if (isAllDayEvent)
                                {
                                    newActivity.StartTime = from;
                                    newActivity.EndTime = to;
                                    newActivity.IsActive = false;
                                }
                                else
                                {
                                    newActivity.StartTime = (from > startTime ? from : startTime);
                                    newActivity.EndTime = (to < endTime ? to : endTime);
                                }
                            }
                            newActivities.Add(newActivity);
                        }

                        // Each appointment is released before GetNext, including those the filter
                        // above skipped.
                        Marshal.ReleaseComObject(appointment);
                        appointment = restrictedItems.GetType()
                            .InvokeMember("GetNext", BindingFlags.InvokeMethod, null, restrictedItems, null);
                    }

                    // Released once the calendar's appointments are exhausted, before the next
                    // calendar opens its own folder and items.
                    Marshal.ReleaseComObject(restrictedItems);
                    Marshal.ReleaseComObject(calendarObject);
                    Marshal.ReleaseComObject(items);
                }

                Marshal.ReleaseComObject(olNamespace);
                Marshal.ReleaseComObject(session);

                return newActivities.ToArray();
            }
            finally
            {
                if (outlookApplication != null)
                {
                    Marshal.ReleaseComObject(outlookApplication);
                }
            }
        }

        /// <summary>
        /// Always creates a new Outlook instance rather than attaching to a running one. It returns
        /// the appointment folders reached by getFolderContent, each with Name as a slash-separated
        /// path and Id as the folder's entry ID.
        /// </summary>
        public static List<OutlookCalendarFolder> GetAllCalendarFolders()
        {
            // NOTE: ids are unique for a user, so can use one id per calendar.
            // https://learn.microsoft.com/en-us/office/vba/outlook/concepts/worldwide-issues/folder-ids-and-entry-ids#unique-loca-entryids-and-folder-ids

            object outlookApplication = null;

            try
            {
                outlookApplication = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));

                var session = outlookApplication.GetType()
                    .InvokeMember(
                        "Session",
                        BindingFlags.GetProperty,
                        null,
                        outlookApplication,
                        Array.Empty<object>());

                // The session's top-level Folders collection is the starting point of the walk, at
                // depth 0 with an empty parent path.
                var root = session.GetType()
                    .InvokeMember(
                        "Folders",
                        BindingFlags.GetProperty,
                        null,
                        session,
                        Array.Empty<object>());

                var calendars = new List<OutlookCalendarFolder>();

                //Recursively gets all calendar folders in MS Outlook
                getFolderContent(calendars, "", root, 0);

                Marshal.ReleaseComObject(session);
                Marshal.ReleaseComObject(root);

                return calendars;
            }
            finally
            {
                if (outlookApplication != null)
                {
                    Marshal.ReleaseComObject(outlookApplication);
                }
            }
        }

        /// <summary>
        /// Iterates a Folders collection with GetFirst and GetNext; folderName is the parent path,
        /// empty at the top. It descends into any folder while depth &lt;= 1, and below that only
        /// into calendar folders. Example: in Mailbox/Inbox/Projects, Projects is still examined,
        /// but its children are searched only if Projects holds appointments.
        /// </summary>
        private static void getFolderContent(List<OutlookCalendarFolder> calendars, string folderName, object folder,
            int depth)
        {
            var childFolder = folder.GetType().InvokeMember("GetFirst", BindingFlags.InvokeMethod, null, folder, null);

            while (childFolder != null)
            {
                // An error on one folder is logged so its siblings are still visited, and the
                // finally block releases the folder and advances even after an error, so the loop
                // cannot stall on the same folder.
                try
                {
                    var defaultItemTypeRetVal = (int)childFolder.GetType()
                        .InvokeMember(
                            "DefaultItemType",
                            BindingFlags.GetProperty,
                            null,
                            childFolder,
                            Array.Empty<object>());

                    var childFolderName = childFolder.GetType()
                        .InvokeMember("Name", BindingFlags.GetProperty, null, childFolder, null);

                    // OlItemType olAppointmentItem = 1
                    if (defaultItemTypeRetVal == 1)
                    {
                        // The entry ID identifies the folder uniquely for the user and is stored
                        // as the calendar's Id.
                        var entryId =
                            childFolder.GetType()
                                .InvokeMember(
                                    "EntryID",
                                    BindingFlags.GetProperty,
                                    null,
                                    childFolder,
                                    Array.Empty<object>());

                        // Example: parent path "Mailbox" and child "Calendar" give
                        // "Mailbox/Calendar"; at the top level the child name is used alone.
                        calendars.Add(new OutlookCalendarFolder
                        {
                            Name = string.IsNullOrEmpty(folderName) ? childFolderName.ToString() : (folderName + "/" + childFolderName?.ToString()),
                            Id = entryId.ToString()
                        });
                    }

                    var childFolders = childFolder.GetType()
                        .InvokeMember(
                            "Folders",
                            BindingFlags.GetProperty,
                            null,
                            childFolder,
                            Array.Empty<object>());

                    // Recursing here passes the child's Folders collection together with the
                    // extended path, at one level deeper.
                    if (defaultItemTypeRetVal == 1 || depth <= 1)
                    {
                        getFolderContent(calendars, string.IsNullOrEmpty(folderName) ? childFolderName.ToString() : (folderName + "/" + childFolderName?.ToString()),
                            childFolders, depth + 1);
                    }

                    Marshal.ReleaseComObject(childFolders);
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                }
                finally
                {
                    Marshal.ReleaseComObject(childFolder);
                    // GetNext runs after the current folder has been released, so the walk moves
                    // forward whether or not the try body succeeded.
                    childFolder = folder.GetType()
                        .InvokeMember("GetNext", BindingFlags.InvokeMethod, null, folder, Array.Empty<object>());
                }
            }
        }
    }
}
