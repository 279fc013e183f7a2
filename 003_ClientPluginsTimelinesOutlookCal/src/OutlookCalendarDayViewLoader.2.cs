using Finkit.ManicTime.Client.Common.Caching;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Caching;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared;
using NLog;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Disk;
using ManicTime.Api;
using NodaTime.Extensions;
using NodaTime;
using PropertiesList = Finkit.ManicTime.Plugins.PropertiesList;
using Finkit.ManicTime.Plugins.Views;
using ManicTime.Services;

namespace ClientPlugins.Timelines.OutlookCalendar
{
}
