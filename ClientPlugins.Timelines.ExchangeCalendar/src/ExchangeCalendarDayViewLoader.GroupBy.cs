using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public partial class ExchangeCalendarDayViewLoader
    {
        /// <summary>
        /// Calendar entries are grouped: the importer puts them all into one group.
        /// </summary>
        private static Field? GetGroupByField(Timeline timeline) => Field.Group;
    }
}
