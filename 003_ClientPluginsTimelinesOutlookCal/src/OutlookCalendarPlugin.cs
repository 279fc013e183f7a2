using Finkit.ManicTime.Client.Common;
using Finkit.ManicTime.Client.Common.Logging;
using Finkit.ManicTime.Client.Main.Infrastructure;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime;
using ManicTime.Api;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    [Plugin]
    public class OutlookCalendarPlugin
    {
        #region constants
        /// <summary>
        /// Key used to look up the plugin's display name, not the name itself.
        /// </summary>
        const string PluginNameKey = "ManicTime.Plugin.OutlookCalendar.Name";

        /// <summary>
        /// Source and timeline type names hold the same value; changing one does not change the
        /// other.
        /// </summary>
        public const string SourceTypeName = "ManicTime/OutlookCalendar";
        public const string TimelineTypeName = "ManicTime/OutlookCalendar";
        #endregion
    }
}
