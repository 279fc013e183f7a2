// Stand-in for the host's wizard pages: the base view model of an add / edit timeline page and the
// state it works on. Plain .NET: the WPF views bind to these.
using System.ComponentModel;
using System.Windows.Input;
using Finkit.ManicTime.Plugins.Timelines;

namespace Finkit.ManicTime.Client.Views
{
    public enum MessageButtons
    {
        Ok,
        Cancel
    }

    /// <summary>The timeline that a page edits, or null for a new one, and how it hands back the result.</summary>
    public class TimelineEditorWizardState
    {
        public Timeline EditedTimeline { get; set; }
        public Action<Timeline> AddTimeline { get; set; } = _ => { };
        public Action<Timeline> UpdateTimeline { get; set; } = _ => { };
    }

    public abstract class WizardModel<TState> : INotifyPropertyChanged where TState : new()
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public event Action<MessageButtons> CloseRequested;

        public TState State { get; set; } = new();
        public string Name { get; set; }
        public string HelpTopic { get; set; }
        public object WindowHost { get; set; }

        private bool _isRefreshing;
        public bool IsRefreshing
        {
            get => _isRefreshing;
            set { _isRefreshing = value; OnPropertyChanged(nameof(IsRefreshing)); }
        }

        private bool _showCancelButton;
        public bool ShowCancelButton
        {
            get => _showCancelButton;
            set { _showCancelButton = value; OnPropertyChanged(nameof(ShowCancelButton)); }
        }

        public virtual bool IsLastPage => false;

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public virtual Task<bool> CanMoveToNextPage() => Task.FromResult(true);

        public abstract WizardModel<TState> GetNextPage();

        public void Cancel() => OnCancel();

        protected virtual void OnCancel()
        {
        }

        protected void OnCloseRequested(MessageButtons button) => CloseRequested?.Invoke(button);

        protected bool IsValid() => true;

        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public class DelegateCommand(Action execute) : ICommand
    {
        private bool _canExecute = true;

        public bool CanExecute
        {
            get => _canExecute;
            set
            {
                _canExecute = value;
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler CanExecuteChanged;

        bool ICommand.CanExecute(object parameter) => CanExecute;

        public void Execute(object parameter = null) => execute();
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    /// <summary>Texts by key; a key with no text stands for itself.</summary>
    public class Translation
    {
        public static Translation Current { get; } = new();

        private readonly Dictionary<string, string> _texts = new();

        public string this[string key]
        {
            get => _texts.TryGetValue(key, out var text) ? text : key;
            set => _texts[key] = value;
        }
    }
}

namespace Finkit.ManicTime.Common
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    public class Translator : ITranslator
    {
        public string GetTranslation(string key) => Localization.Translation.Current[key];
    }

    /// <summary>Names of the help pages.</summary>
    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "help/add-exchange-timeline";
        public const string HelpAddGoogleTimeline = "help/add-google-timeline";
        public const string HelpAddOutlookTimeline = "help/add-outlook-timeline";
        public const string AuthenticationIssues = "help/authentication-issues";
    }

    public static class Clock
    {
        public static DateTime Now() => DateTime.Now;
    }
}

namespace Finkit.ManicTime.Common.Configuration
{
    public static class TimeConstants
    {
        /// <summary>Ten minutes in seconds, as the update interval fields take it.</summary>
        public const string TenMinutes = "600";
    }
}

namespace Finkit.ManicTime.Common.ScreenSystem
{
    public static class ViewHelper
    {
        /// <summary>Shows an error to the user; without a window here, it is logged.</summary>
        public static void ShowError(object windowHost, Exception error)
        {
            if (error != null)
                Shared.Logging.ApplicationLog.WriteError(error);
        }
    }
}
