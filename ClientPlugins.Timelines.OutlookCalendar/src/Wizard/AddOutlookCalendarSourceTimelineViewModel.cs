/*
 * Shows the user's Outlook calendar folders on a single wizard page and turns the chosen folders
 * into a new or updated Outlook calendar timeline. When the view loads, it lists the folders and
 * pre-checks either the only folder or the folders already in the timeline being edited. For an
 * edited timeline it also copies the title, interval and category setting into the bound
 * properties. On Next, the work runs on the UI dispatcher: it builds the calendar list,
 * test-imports today's events, then adds or updates the timeline in the shared wizard state. Any
 * failure is stored in Error, and the page returns false.
 */
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
	private readonly ITimelineFactory _timelineFactory;
	private readonly ITimelineEntityFactory _timelineEntityFactory;
	private readonly GlobalAppSettings _globalAppSettings;

	private string _updateInterval;
	public string UpdateInterval { get => _updateInterval; 
		set
		{
			if (_updateInterval == value)
				return;
			_updateInterval = value;
			OnPropertyChanged(nameof(UpdateInterval));
		}
	}

	private string _title;

	public string Title
	{
		get => _title;
		set
		{
			if (_title == value)
				return;
			_title = value;
			OnPropertyChanged(nameof(Title));
		}
	}

	private List<OutlookCalendarModelItem> _outlookCalendars;
	public List<OutlookCalendarModelItem> OutlookCalendars
	{
		get => _outlookCalendars;
		set
		{
			if (_outlookCalendars == value)
				return;
			_outlookCalendars = value;
			OnPropertyChanged(nameof(OutlookCalendars));
		}
	}

	private bool _connectionStatusVisible;
	public bool ConnectionStatusVisible
	{
		get
		{
			return _connectionStatusVisible;
		}
		set
		{
			if (_connectionStatusVisible == value)
				return;
			_connectionStatusVisible = value;
			OnPropertyChanged(nameof(ConnectionStatusVisible));
		}
	}

	private Exception _error;

	public Exception Error
	{
		get => _error;
		set
		{
			if (_error == value)
				return;
			_error = value;
			OnPropertyChanged(nameof(Error));
		}
	}

	/// <summary>
	/// False while the list is null. The OutlookCalendars setter does not raise this property's
	/// change, so OnViewLoaded raises it explicitly.
	/// </summary>
	public bool MultipleCalendars => OutlookCalendars != null ? OutlookCalendars.Count > 1 : false;

	private bool _useCategories;

	public bool UseCategories
	{
		get => _useCategories;
		set
		{
			if (_useCategories == value)
				return;
			_useCategories = value;
			OnPropertyChanged(nameof(UseCategories));
		}
	}

	public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
	{
		_timelineFactory = timelineFactory;
		_timelineEntityFactory = timelineEntityFactory;
		_globalAppSettings = globalAppSettings;

		Name = Translation.Current["WizardAddOutlookCalendarTitle"];
		Title = Translation.Current["WizardAddOutlookCalendarTitle"];
		// The interval is text in seconds, so "60" becomes one minute through TimeSpan.FromSeconds
		// when the timeline is saved.
		UpdateInterval = "60";
		HelpTopic = WebTopics.HelpAddOutlookTimeline;
		UseCategories = true;
	}

	public override void OnViewLoaded(bool isReloaded)
	{
		base.OnViewLoaded(isReloaded);
		OutlookCalendars = OutlookCalendarImporter.GetAllCalendarFolders().Select(a => new OutlookCalendarModelItem() { OutlookCalendarFolder = a }).ToList();

		// A lone folder is pre-checked so the user can press Next without picking anything.
		if (OutlookCalendars.Count() == 1)
		{
			OutlookCalendars[0].IsChecked = true;
		}

		if (State.EditedTimeline != null)
		{
			// Checks every folder whose Id matches a calendar id stored on the edited timeline,
			// which is cast to OutlookCalendarTimeline.
			OutlookCalendars.Where(a => ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.Any(b => b.OutlookCalendarId == a.OutlookCalendarFolder.Id)).Each(a => a.IsChecked = true);
			Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["WizardAddOutlookCalendarTitle"] : State.EditedTimeline.DisplayName;
			// Turns the TimeSpan back into seconds text, so a 5-minute interval shows as "300" and
			// parses back to 300 seconds.
			UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
			UseCategories = ((OutlookCalendarTimeline)State.EditedTimeline).UseCategories;
		}

		OnPropertyChanged(nameof(MultipleCalendars));
	}

	public override Task<bool> CanMoveToNextPage()
	{
		// The body runs on the UI thread through Dispatcher.Invoke because it reads and sets bound
		// properties.
		return Task.Run(() => Application.Current.Dispatcher.Invoke(() =>
		{
			// Text that is not an integer, such as "abc", is replaced by "15", which means 15
			// seconds.
			if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out var interval))
			{
				UpdateInterval = "15";
			}

			if (AddOutlookCalendar())
			{
				return true;
			}

			// Reached when no folder is checked or AddOutlookCalendar caught an exception.
			ConnectionStatusVisible = true;
			return false;
		}));
	}

	/// <summary>
	/// When editing, a calendar keeps its stored color; any other calendar gets the fixed RGB value
	/// below.
	/// </summary>
	int GetColor(string calendarId)
	{
		var timeline = (OutlookCalendarTimeline)State.EditedTimeline;

		if (timeline != null)
		{
			var calendar = timeline.OutlookCalendars.SingleOrDefault(a => a.OutlookCalendarId == calendarId);

			if (calendar != null)
			{
				return calendar.Color;
			}
		}

		return ColorHelper.RgbValuesToColor(0x5A, 0x63, 0x72);
	}

	bool AddOutlookCalendar()
	{
		try
		{
			var selectedItems = OutlookCalendars.Where(a => a.IsChecked).ToList();
			var calendars = selectedItems.Select(a => new OutlookCalendar() { Name = a.OutlookCalendarFolder.Name, OutlookCalendarId = a.OutlookCalendarFolder.Id, Color = GetColor(a.OutlookCalendarFolder.Id) }).ToList();

			// Having no checked folder fails without setting Error.
			if (calendars.Count() == 0)
			{
				return false;
			}

			OutlookCalendarTimeline timeline;

			if (State.EditedTimeline == null)
			{
				// A new timeline comes from the factory. When editing, the existing object is
				// changed in place, before the test import below.
				timeline = (OutlookCalendarTimeline)_timelineFactory.Create(OutlookCalendarPlugin.TimelineTypeName, "OutlookCalendar");
				timeline.SourceTypeName = OutlookCalendarPlugin.SourceTypeName;
			}
			else
			{
				timeline = (OutlookCalendarTimeline)State.EditedTimeline;
			}

			timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["WizardAddOutlookCalendarTitle"];
			timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 60 : int.Parse(UpdateInterval));
			timeline.UseCategories = UseCategories;

			timeline.SourceAddress = "";

			timeline.OutlookCalendars = calendars;

			// Loads only the current day's events, with the global day-start shift, and ignores
			// the result. An exception here goes to the catch, so the timeline is neither added
			// nor updated.
			OutlookCalendarImporter.GetEvents(calendars, UseCategories, () => _timelineEntityFactory.Create<Group>(timeline), () => _timelineEntityFactory.Create<Activity>(timeline), Clock.Now().Date, Clock.Now().Date, _globalAppSettings.GetSnapshot().GetDayStartShift());

			// Adds a new timeline to the wizard state or reports the edited one as updated.
			if (State.EditedTimeline == null)
			{
				State.AddTimeline(timeline);
			}
			else
			{
				State.UpdateTimeline(timeline);
			}

			return true;
		}
		catch (Exception ex)
		{
			// The caught exception is exposed through Error for the view.
			Error = ex;
			return false;
		}
	}

	/// <summary>
	/// This is the wizard's only page, so there is no next page.
	/// </summary>
	public override WizardModel<TimelineEditorWizardState> GetNextPage() => null;
	public override bool IsLastPage => true;
}
