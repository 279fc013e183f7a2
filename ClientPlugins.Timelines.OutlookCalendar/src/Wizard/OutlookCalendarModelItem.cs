using System.ComponentModel;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class OutlookCalendarModelItem : INotifyPropertyChanged
    {
        bool isChecked;
        OutlookCalendarFolder? outlookCalendarFolder;

        public bool IsChecked
        {
            get
            {
                return isChecked;
            }
            set
            {
                // Equal values return early so bindings get no redundant change notice.
                if (isChecked == value)
                    return;
                isChecked = value;

                OnPropertyChanged(nameof(IsChecked));
            }
        }

        public OutlookCalendarFolder? OutlookCalendarFolder
        {
            get
            {
                return outlookCalendarFolder;
            }
            set
            {
                if (outlookCalendarFolder == value)
                    return;
                outlookCalendarFolder = value;

                OnPropertyChanged(nameof(OutlookCalendarFolder));
            }
        }

        /// <summary>
        /// Raised without a null check; relies on the constructor's no-op handler, which
        /// subscribers cannot remove.
        /// </summary>
        protected void OnPropertyChanged(string propertyName) => PropertyChanged(this, new PropertyChangedEventArgs(propertyName));

        public event PropertyChangedEventHandler PropertyChanged;

        public OutlookCalendarModelItem()
        {
            // Starts with an empty handler so raising the event needs no subscriber.
            PropertyChanged = (_, _) => { };
        }
    }
}
