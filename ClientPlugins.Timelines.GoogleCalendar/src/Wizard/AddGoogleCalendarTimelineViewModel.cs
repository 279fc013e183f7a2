/*
 * A single wizard page that creates or edits a Google Calendar timeline: it signs the user in
 * through GoogleCalendarService, lists their calendars, and on moving on writes the title and
 * checked calendar ids into a timeline held by the wizard state. For a new timeline,
 * AuthorizeAction gets credentials under a freshly generated key and then loads the list. For an
 * edited timeline, OnViewLoaded loads the list under that timeline's key, pre-checks its saved
 * calendars and disables sign-in. CanMoveToNextPage runs its checks on the UI thread through the
 * dispatcher, because they set bound properties and change the state. While sign-in runs,
 * AuthorizeAction and OnCancel share one cancellation token source.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.ScreenSystem;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory _timelineFactory;
        private readonly GoogleCalendarService _googleCalendarService;

        public DelegateCommand AuthorizeCommand { get; private set; }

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

        public bool ConnectionStatusVisible
        {
            get => _connectionStatusVisible;
            set
            {
                if (_connectionStatusVisible == value)
                    return;

                _connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
                // ConnectionSuccessful is computed and has no setter, so it is raised here to make
                // the view re-read it whenever the status is shown or hidden.
                OnPropertyChanged(nameof(ConnectionSuccessful));
            }
        }

        public Exception Error
        {
            get => _error;
            set
            {
                if (_error == value)
                    return;

                _error = value;
                // Every change of value, clearing to null included, goes to ViewHelper.ShowError
                // before the change notification is raised.
                ViewHelper.ShowError(WindowHost, _error);

                OnPropertyChanged(nameof(Error));
            }
        }

        public GoogleCalendarListItem[] CalendarList
        {
            get => _calendarList;
            set
            {
                if (_calendarList == value)
                    return;

                _calendarList = value;
                OnPropertyChanged(nameof(CalendarList));
            }
        }

        public bool CalendarListVisible
        {
            get => _calendarListVisible;
            set
            {
                if (_calendarListVisible == value)
                    return;

                _calendarListVisible = value;
                OnPropertyChanged(nameof(CalendarListVisible));
            }
        }

        public string ConnectionErrorHelpTopic
        {
            get => _connectionErrorHelpTopic;
            set
            {
                if (_connectionErrorHelpTopic == value)
                    return;

                _connectionErrorHelpTopic = value;
                OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
            }
        }

        /// <summary>
        /// True when there is an edited timeline or credentials, and no Error. Example: a new
        /// timeline right after a successful sign-in gives true, while an edited timeline with a
        /// pending Error gives false.
        /// </summary>
        public bool ConnectionSuccessful => !(State.EditedTimeline == null && _credentials == null) && Error == null;

        /// <summary>
        /// The key is generated once per page instance. For a new timeline it ties together the
        /// credential request, the calendar list request and the TimelineKey stored on the created
        /// timeline.
        /// </summary>
        private readonly string _timelineKey = Guid.NewGuid().ToString();
        private string _title;
        private bool _connectionStatusVisible;
        private Exception _error;
        private GoogleCalendarListItem[] _calendarList;
        private bool _calendarListVisible;
        private string _connectionErrorHelpTopic;
        private Google.Apis.Auth.OAuth2.UserCredential _credentials;
        /// <summary>
        /// Non-null only while AuthorizeAction awaits sign-in. OnCancel relies on this to tell
        /// whether a sign-in is running.
        /// </summary>
        private CancellationTokenSource _globalCancellationTokenSource;

        public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
        {
            _timelineFactory = timelineFactory;
            _googleCalendarService = googleCalendarService;
            Name = Translation.Current[Resources.TIMELINE_NAME];
            Title = Translation.Current[Resources.TIMELINE_NAME];
            HelpTopic = Finkit.ManicTime.Common.WebTopics.HelpAddGoogleTimeline;
            AuthorizeCommand = new DelegateCommand(AuthorizeAction);

            ConnectionErrorHelpTopic = Finkit.ManicTime.Common.WebTopics.AuthenticationIssues;
        }

        /// <summary>
        /// This is async void, so any exception from loading has to be caught inside
        /// LoadCalendarListOrReportError rather than by a caller.
        /// </summary>
        public override async void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            if (State.EditedTimeline != null)
            {
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                    ? Translation.Current[Resources.DEFAULT_TIMELINE_NAME]
                    : State.EditedTimeline.DisplayName;

                await LoadCalendarListOrReportError();
            }

            // Sign-in is offered only for a new timeline, because an edited timeline reuses its
            // own stored key.
            AuthorizeCommand.CanExecute = State.EditedTimeline == null;
        }

        private async void AuthorizeAction()
        {
            try
            {
                IsRefreshing = true;
                ShowCancelButton = true;
                // An earlier failure no longer counts once sign-in is tried again.
                Error = null;

                // Each attempt gets a new source, so a cancel from an earlier attempt cannot
                // affect this one.
                _globalCancellationTokenSource = new CancellationTokenSource();

                await AuthorizeOnLocalThreadAsync(_globalCancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Clearing credentials on failure makes ConnectionSuccessful false and makes
                // CanMoveToNextUiAction refuse to create a new timeline.
                _credentials = null;
                Error = ex;
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                // Resetting to null after OnCancel has disposed the source means a later cancel
                // will not touch a disposed source.
                _globalCancellationTokenSource = null;
            }

            // The calendar list is loaded even after a failed or cancelled sign-in.
            await LoadCalendarListOrReportError();

            // Raises a change for CanMoveToNextPage so the wizard re-queries whether it may move
            // on after sign-in.
            OnPropertyChanged(nameof(CanMoveToNextPage));
            ConnectionStatusVisible = true;
        }

        /// <summary>
        /// A failure to list the calendars is reported as the Error and leaves an empty list where
        /// there was none.
        /// </summary>
        private async Task LoadCalendarListOrReportError()
        {
            try
            {
                await LoadCalendarList();
            }
            catch (Exception ex)
            {
                // ??= keeps a list that was already loaded and only replaces a null list, so later
                // code filtering CalendarList gets an empty array instead of null.
                CalendarList ??= Array.Empty<GoogleCalendarListItem>();
                Error = ex;
            }
        }

        private async Task LoadCalendarList()
        {
            // A null EditedTimeline casts to null, which selects the new-timeline branch using
            // this page's own key.
            var googleCalendarTimeline = (GoogleCalendarTimeline)State.EditedTimeline;
            if (googleCalendarTimeline == null)
            {
                CalendarList = await _googleCalendarService.GetCalendarList(_timelineKey);
            }
            else
            {
                CalendarList = await _googleCalendarService.GetCalendarList(googleCalendarTimeline.TimelineKey);

                //Updating check boxes
                if (googleCalendarTimeline.CalendarsToShow != null)
                {
                    // Only sets marks. Calendars not listed in CalendarsToShow keep the IsChecked
                    // value that came back from the service.
                    CalendarList.Each(x =>
                    {
                        if (googleCalendarTimeline.CalendarsToShow.Contains(x.Id))
                        {
                            x.IsChecked = true;
                        }
                    });
                }
            }

            CalendarListVisible = true;
        }

        public override async Task<bool> CanMoveToNextPage()
        {
            // The check starts on a pool thread, but CanMoveToNextActionInternal immediately
            // marshals it back to the UI thread with Dispatcher.Invoke.
            return await Task.Factory.StartNew(CanMoveToNextActionInternal);
        }

        private async Task<bool> AuthorizeOnLocalThreadAsync(CancellationToken cancellationToken)
        {
            _credentials = await _googleCalendarService.GetCredentialsAsync(_timelineKey, cancellationToken);

            return _credentials != null;
        }

        private bool CanMoveToNextActionInternal()
        {
            return Application.Current.Dispatcher.Invoke(CanMoveToNextUiAction);
        }

        private bool CanMoveToNextUiAction()
        {
            // The status is hidden at the start and shown again only when no calendar is checked.
            ConnectionStatusVisible = false;

            GoogleCalendarTimeline timeline;
            if (State.EditedTimeline == null)
            {
                // For a new timeline with no completed sign-in, nothing is created and the page
                // stays put.
                if (_credentials == null)
                    return false;

                timeline = (GoogleCalendarTimeline)_timelineFactory.Create(
                    GoogleCalendarPlugin.TimelineTypeName,
                    "");

                timeline.SourceAddress = "";
                timeline.SourceTypeName = GoogleCalendarPlugin.SourceTypeName;
                timeline.TimelineKey = _timelineKey;
            }
            else
            {
                timeline = (GoogleCalendarTimeline)State.EditedTimeline;
            }

            // An empty title falls back to the default timeline name rather than being stored
            // empty.
            timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current[Resources.DEFAULT_TIMELINE_NAME] : Title;
            timeline.UpdateInterval = TimeSpan.FromMinutes(0);
            var calendars = CalendarList.Where(x => x.IsChecked).ToArray();
            // Example: three calendars listed, none checked, gives an ArgumentException as Error,
            // a visible status and false. In that case nothing is written to the timeline's
            // calendars or to the state.
            if (!calendars.Any())
            {
                Error = new ArgumentException("Calendar needs to be checked.");
                ConnectionStatusVisible = true;

                return false;
            }

            timeline.CalendarsToShow = calendars.Select(x => x.Id).ToArray();

            // The same check as above decides between adding the newly created timeline and
            // updating the edited one.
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

        /// <summary>
        /// This is the only page, so there is no next page and IsLastPage is true.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage => true;

        protected override void OnCancel()
        {
            // Acts only while a sign-in is in progress. Cancelling makes the awaited sign-in throw
            // OperationCanceledException, which AuthorizeAction swallows, and then asks the wizard
            // to close.
            if (_globalCancellationTokenSource != null)
            {
                _globalCancellationTokenSource.Cancel();
                _globalCancellationTokenSource.Dispose();

                OnCloseRequested(MessageButtons.Cancel);
            }
        }
    }
}
