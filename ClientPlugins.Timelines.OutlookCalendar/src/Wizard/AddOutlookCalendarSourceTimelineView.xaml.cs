/*
 * Code-behind for the add-timeline wizard page; it only loads the layout defined in XAML.
 */
namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    using Finkit.ManicTime.Client.Main.Views;
    using NLog;

    /// <summary>
    /// Interaction logic for AddOutlookCalendarSourceTimelineView.xaml
    /// </summary>
    public partial class AddOutlookCalendarSourceTimelineView : ViewControl
    {
        public AddOutlookCalendarSourceTimelineView()
        {
            InitializeComponent();
        }
    }
}
