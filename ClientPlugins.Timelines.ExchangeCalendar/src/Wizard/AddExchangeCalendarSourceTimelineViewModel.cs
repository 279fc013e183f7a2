/*
 * Drives a single wizard page that sets up or edits an Office 365 calendar timeline and checks the
 * connection before saving. When an existing timeline is loaded, the page copies its stored token
 * into the shared credentials and starts a test at once. TestConnection refreshes the token, then
 * fetches today's calendar items, and records any failure in Error. Moving on runs TestForms,
 * which validates on the UI thread; if the page is valid, SaveTimeline writes the settings and the
 * current credentials into the wizard state. _tokenSource exists only while a test runs, which
 * lets OnCancel stop that test.
 */
using ManicTime.Office365Calendar;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Configuration;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public partial class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory _timelineFactory;
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Authentication _authentication;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalendarService;
        private readonly IPE _ipe;
        private readonly GlobalAppSettings _globalAppSettings;

        public AddExchangeCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory,
            ITimelineEntityFactory timelineEntityFactory, 
            Office365Credentials credentials,
            Office365Authentication authentication,
            Office365CalendarService office365CalendarService,
            IPE ipe,
            GlobalAppSettings globalAppSettings)
        {
            _timelineFactory = timelineFactory;
            _timelineEntityFactory = timelineEntityFactory;
            _credentials = credentials;
            _authentication = authentication;
            _office365CalendarService = office365CalendarService;
            _ipe = ipe;
            _globalAppSettings = globalAppSettings;
            
            // Name and Title start as the same translated default; OnViewLoaded later replaces
            // Title with an edited timeline's display name.
            Name = Translation.Current["Timelines_ExchangeCalendar_Name"];
            Title = Translation.Current["Timelines_ExchangeCalendar_Name"];
            // UpdateInterval holds a number of seconds as text; TestForms restores this same
            // default when the text cannot be used.
            UpdateInterval = TimeConstants.TenMinutes;
            HelpTopic = WebTopics.HelpAddExchangeTimeline;
            IsAuthSuccess = false;

            // The test command is enabled from the start.
            TestConnectionCommand = new DelegateCommand(TestConnection)
            {
                CanExecute = true
            };
            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        public DelegateCommand TestConnectionCommand { get; set; }

        private string? _updateInterval;
        public string? UpdateInterval
        {
            get { return _updateInterval; }
            set
            {
                // Equal values return early so bindings get no redundant change notification; the
                // other setters below follow the same pattern.
                if (_updateInterval == value) return;
                _updateInterval = value;
                OnPropertyChanged(nameof(UpdateInterval));
            }
        }

        private string? _title;
        public string? Title
        {
            get { return _title; }
            set
            {
                if (_title == value) return;
                _title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        private bool _connectionStatusVisible;
        public bool ConnectionStatusVisible
        {
            get { return _connectionStatusVisible; }
            set
            {
                if (_connectionStatusVisible == value) return;
                _connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
            }
        }

        private bool _isAuthSuccess;
        public bool IsAuthSuccess
        {
            get { return _isAuthSuccess; }
            set
            {
                if (_isAuthSuccess == value) return;
                _isAuthSuccess = value;
                OnPropertyChanged(nameof(IsAuthSuccess));
            }
        }

        private Exception? _error;
        public Exception? Error
        {
            get { return _error; }
            set
            {
                // Exceptions are compared by reference, so only a different instance raises a
                // notification.
                if (_error == value) return;
                _error = value;
                OnPropertyChanged(nameof(Error));
            }
        }

        private string? _connectionErrorHelpTopic;
        public string? ConnectionErrorHelpTopic
        {
            get { return _connectionErrorHelpTopic; }
            set
            {
                if (_connectionErrorHelpTopic == value) return;
                _connectionErrorHelpTopic = value;
                OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
            }
        }
        
        /// <summary>
        /// Set only when an existing timeline is loaded and never cleared, so it stays true for
        /// every later test on this page.
        /// </summary>
        private bool _isInit;

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            if (State.EditedTimeline is not null)
            {
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["Timelines_ExchangeCalendar_Name"] : State.EditedTimeline.DisplayName;
                // The cast assumes the edited timeline is an ExchangeCalendarTimeline; any other
                // type throws InvalidCastException here.
                var timeline = (ExchangeCalendarTimeline)State.EditedTimeline;

                if (timeline.AccessToken != null)
                {
                    // Copying the saved token into the shared credentials lets the test below and
                    // SaveTimeline work with this timeline's existing login.
                    _credentials.SetGlobalCredentialsFromTimelineOptions(timeline);
                }

                // Stores the interval as its second count, for example ten minutes becomes "600",
                // which SaveTimeline parses back.
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();

                _isInit = true;
                TestConnection();
            }
        }

        /// <summary>
        /// Because the method is async void, every failure has to be caught here; the catch turns
        /// it into Error and shows the status area.
        /// </summary>
        private async void TestConnection()
        {
            Error = null;
            ConnectionStatusVisible = false;

            try
            {
                IsRefreshing = true;
                _tokenSource = new CancellationTokenSource();
                // The first argument is true for a new timeline and false once _isInit is set. The
                // call starts before the cancel button is shown and is awaited afterwards.
                var progress = _authentication.RefreshTokenSilentlyAsync(_isInit == false, _tokenSource.Token).ConfigureAwait(false);
                ShowCancelButton = true;
                
                await progress;
                
                // Start and end are both today's date, so this one small request shows whether the
                // refreshed token works against the calendar.
                await _office365CalendarService.GetCalendarItems(Clock.Now().Date, Clock.Now().Date);
                IsAuthSuccess = true;
            }
            catch (Exception ex)
            {
                Error = ex;
                IsAuthSuccess = false;
                ConnectionStatusVisible = true;
                ApplicationLog.WriteError(ex);
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                // Clearing the source after each test means OnCancel does nothing once no test is
                // in progress.
                _tokenSource= null;
            }
        }

        public override Task<bool> CanMoveToNextPage()
        {
            // TestForms runs on a pool thread but invokes its work back onto the UI dispatcher, so
            // bound properties change on the UI thread.
            return Task.Run(TestForms);
        }

        private int GetColor()
        {
            // An edited timeline keeps its color; a new one gets the fixed RGB value 0x92, 0xd0,
            // 0x50.
            return State.EditedTimeline is not null
                ? ((ExchangeCalendarTimeline)State.EditedTimeline).Color
                : ColorHelper.RgbValuesToColor(0x92, 0xd0, 0x50);
        }

        public override WizardModel<TimelineEditorWizardState>? GetNextPage()
        {
            // With no next page and IsLastPage set to true, this single page completes the wizard.
            return null;
        }

        public override bool IsLastPage => true;

        CancellationTokenSource? _tokenSource;
        
        protected override void OnCancel()
        {
            // The test is cancelled, the source disposed and the dialog closed only while a test
            // holds a token source.
            if (_tokenSource != null)
            {
                _tokenSource.Cancel();
                _tokenSource.Dispose();
                OnCloseRequested(MessageButtons.Cancel);
            }
        }

        private bool TestForms()
        {
            return Application.Current.Dispatcher.Invoke(() =>
            {
                // Empty or non-integer text, such as "abc" or "600.5", is replaced by the default,
                // so int.Parse in SaveTimeline does not meet that text.
                if ((string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _)))
                {
                    UpdateInterval = TimeConstants.TenMinutes;
                }

                if (!IsValid())
                {
                    // When validation fails, the status area is shown and false is returned, which
                    // keeps the wizard on this page.
                    ConnectionStatusVisible = true;
                    return false;
                }

                SaveTimeline();
                return true;
            });
        }

        /// <summary>
        /// Creates the timeline, or updates the edited one, with the page's settings and the
        /// credentials of the tested connection.
        /// </summary>
        private void SaveTimeline()
        {
            // A new timeline is created from the plugin's type name and the current Title; the
            // cast assumes the factory returns an ExchangeCalendarTimeline.
            var timeline = (ExchangeCalendarTimeline)(State.EditedTimeline ?? _timelineFactory.Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, Title));
            timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["Timelines_ExchangeCalendar_Name"] : Title;
            // For example, "600" becomes a ten-minute TimeSpan.
            timeline.UpdateInterval = TimeSpan.FromSeconds(int.Parse(UpdateInterval));
            timeline.Color = GetColor();
            timeline.SourceAddress = "";
            timeline.AccessToken = _credentials.AccessToken;
            // The expiry is stored as ISO 8601 text rather than as a DateTime.
            timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_credentials.ValidUntil);
            // Each element of the token cache is cast to an int; a null cache stays null.
            timeline.SerializedTokenCache = _credentials.SerializedTokenCache?.Select(x => (int)x).ToArray();
            timeline.SerializedTokenCacheFormat = _credentials.SerializedTokenCacheFormat;

            // The same null check that chose between reusing and creating a timeline now decides
            // whether it is added to or updated in the wizard state.
            if (State.EditedTimeline is null)
            {
                State.AddTimeline(timeline);
            }
            else
            {
                State.UpdateTimeline(timeline);
            }
        }
    }
}
