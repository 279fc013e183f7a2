// Stand-in for the host's shared helpers.
namespace Finkit.ManicTime.Shared.Helpers
{
    public static class IOHelper
    {
        /// <summary>Runs a file action, trying again a few times while the file is busy.</summary>
        public static void PerformIOActionWithRetry(Action action)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < 3)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ColorHelper
    {
        public static int RgbValuesToColor(int r, int g, int b) => (r << 16) | (g << 8) | b;
    }

    public static class ThreadHelper
    {
        /// <summary>Runs the work on a pool thread; the host logs a failure that the work lets out.</summary>
        public static void QueueUserWorkItem(Action work) =>
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { work(); }
                catch (Exception e) { Logging.ApplicationLog.WriteError(e); }
            });
    }

    public static class EnumerableExtensions
    {
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class PluginDescriptionExtensions
    {
        /// <summary>The details shown for an entry: its name, then its description on the next line.</summary>
        public static string GetPluginDetailsDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) ? displayName : displayName + Environment.NewLine + description;

        public static string GetPluginTooltipDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) ? null : description;
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    /// <summary>A day starts at midnight plus the shift; day numbers count days as DateOnly.DayNumber does.</summary>
    public static class DayStartShiftExtensions
    {
        /// <summary>The unshifted time of a shifted one: the day's start becomes midnight.</summary>
        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time - dayStartShift;

        /// <summary>The start of the (shifted) day that the time falls in.</summary>
        public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) => (time - dayStartShift).Date + dayStartShift;

        public static DateTime AsStartDateTime(this int day, TimeSpan dayStartShift) => DateOnly.FromDayNumber(day).ToDateTime(TimeOnly.MinValue) + dayStartShift;

        public static DateTime AsEndDateTime(this int day, TimeSpan dayStartShift) => AsStartDateTime(day + 1, dayStartShift);
    }
}

namespace Finkit.ManicTime.Shared.Time
{
    using Finkit.ManicTime.Shared.DayStartShifting;

    public static class WindowsDayStartShiftHelper
    {
        public static DateTime AsStartDateTime(int day, TimeSpan dayStartShift) => day.AsStartDateTime(dayStartShift);

        public static DateTime AsEndDateTime(int day, TimeSpan dayStartShift) => day.AsEndDateTime(dayStartShift);
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>
    /// The host's protection of stored passwords. Stand-in: a reversible Base64 form, so that what
    /// the timeline stores is never the plain password.
    /// </summary>
    public class IPE
    {
        public string Encrypt(string password) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(password));

        public string Decrypt(string encrypted) => System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(encrypted));
    }
}

namespace Oblatix.ManicTime.Shared.Helpers
{
    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset time) => time.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
    }
}

namespace Oblatix.ManicTime.Client.Timelines.Messaging
{
    using Finkit.ManicTime.Plugins.Timelines;

    /// <summary>Saves timelines; the stand-in keeps them in memory and stamps each save.</summary>
    public class TimelinesMessageClient
    {
        public System.Collections.Concurrent.ConcurrentDictionary<string, Timeline> Saved { get; } = new();

        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            timeline.Timestamp = DateTime.UtcNow.Ticks;
            Saved[timeline.TimelineKey] = timeline;
            return Task.FromResult(timeline);
        }
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class RandomColorGenerator
    {
        /// <summary>A color picked from the text, the same for the same text.</summary>
        public static int GetRandomColor(string text)
        {
            var hash = 2166136261;
            foreach (var c in text ?? "")
                hash = (hash ^ c) * 16777619;
            return (int)(hash & 0xffffff);
        }
    }

    public static class DateTimeHelper
    {
        /// <summary>The day start shift in force; the host keeps it up to date with the settings.</summary>
        public static TimeSpan DayStartShift { get; set; }

        /// <summary>The shifted time of an unshifted one: midnight becomes the day's start.</summary>
        public static DateTime FromUnshiftedDateTime(DateTime time) => time + DayStartShift;
    }
}

namespace Finkit.ManicTime.Shared
{
    public static class StringExtensions
    {
        public static string EmptyIfNull(this string text) => text ?? "";
    }
}

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        /// <summary>The running instance of a COM program. There is no COM here: it is never running.</summary>
        public static object GetActiveObject(string progId) =>
            throw new System.Runtime.InteropServices.COMException($"{progId} is not running.", unchecked((int)0x800401E3));
    }
}
