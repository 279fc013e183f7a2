using ClientPlugins.Timelines.OutlookCalendar.Cache;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.QueryableEntities;
using Finkit.ManicTime.Shared.Plugins;
using NLog;

namespace ClientPlugins.Timelines.OutlookCalendar
{
}
