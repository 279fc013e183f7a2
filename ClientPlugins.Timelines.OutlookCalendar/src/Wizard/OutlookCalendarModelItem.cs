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

        PropertyChangedEventHandler propertyChanged;

        /// <summary>
        /// Invoked without a null check; relies on the constructor's no-op handler, which
        /// subscribers cannot remove.
        /// </summary>
        protected void OnPropertyChanged(string propertyName) => propertyChanged(this, new PropertyChangedEventArgs(propertyName));

        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                PropertyChangedEventHandler a, b;
                a = propertyChanged;
                // Retries until no other thread replaced the delegate in between, so concurrent
                // subscriptions are not lost.
                do
                {
                    b = a;
                    a = System.Threading.Interlocked.CompareExchange(ref propertyChanged, b + value, a);
                }
                while (a != b);
            }
            remove
            {
                PropertyChangedEventHandler a, b;
                a = propertyChanged;
                do
                {
                    b = a;
                    a = System.Threading.Interlocked.CompareExchange(ref propertyChanged, b - value, a);
                }
                while (a != b);
            }
        }

        public OutlookCalendarModelItem()
        {
            // Starts with an empty handler so raising the event needs no subscriber.
            propertyChanged = (_, _) => { };
        }
    }
}
