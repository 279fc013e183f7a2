// Stand-in for the host's application settings: a set of named values that plug-ins read and subscribe to.
using System.Collections.Concurrent;

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        T Get<T>(string name);
    }

    public class GlobalAppSettings
    {
        public const string DataDirName = "DataDir";
        public const string DayStartShiftName = "DayStartShift";

        private readonly ConcurrentDictionary<string, string> _values = new(StringComparer.OrdinalIgnoreCase);
        private event Action<IGlobalAppSettingsSnapshot> Changed = delegate { };

        public IGlobalAppSettingsSnapshot GetSnapshot(object scope = null, bool refresh = false) => new Snapshot(new(_values, StringComparer.OrdinalIgnoreCase));

        public void Set(string name, string value)
        {
            _values[name] = value;
            Changed(GetSnapshot());
        }

        public IDisposable Subscribe(Action<IGlobalAppSettingsSnapshot> onChange)
        {
            Changed += onChange;
            return new Subscription(() => Changed -= onChange);
        }

        private sealed class Subscription(Action dispose) : IDisposable
        {
            public void Dispose() => dispose();
        }

        private sealed class Snapshot(Dictionary<string, string> values) : IGlobalAppSettingsSnapshot
        {
            public T Get<T>(string name)
            {
                if (!values.TryGetValue(name, out var text) || string.IsNullOrEmpty(text))
                    return default;
                var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                return (T)(type == typeof(TimeSpan) ? TimeSpan.Parse(text) : Convert.ChangeType(text, type, System.Globalization.CultureInfo.InvariantCulture));
            }
        }
    }

    public static class GlobalAppSettingsExtensions
    {
        /// <summary>Subscribes a handler whose exceptions are logged rather than passed to the caller that changed the setting.</summary>
        public static IDisposable SafeSubscribe(this GlobalAppSettings settings, Action<IGlobalAppSettingsSnapshot> onChange) =>
            settings.Subscribe(snapshot =>
            {
                try { onChange(snapshot); }
                catch (Exception e) { Logging.ApplicationLog.WriteError(e); }
            });

        public static string DataDir(this IGlobalAppSettingsSnapshot snapshot) =>
            snapshot.Get<string>(GlobalAppSettings.DataDirName) ?? Path.Combine(Path.GetTempPath(), "time-tracking-data");

        public static Settings.General.DayStartShift GetDayStartShift(this IGlobalAppSettingsSnapshot snapshot) =>
            new(snapshot.Get<TimeSpan?>(GlobalAppSettings.DayStartShiftName) ?? TimeSpan.Zero);
    }
}

namespace Finkit.ManicTime.Shared.AppSettings.Settings.General
{
    /// <summary>How long after midnight a day starts.</summary>
    public readonly struct DayStartShift(TimeSpan value)
    {
        public TimeSpan Value { get; } = value;

        public static implicit operator TimeSpan(DayStartShift shift) => shift.Value;
    }
}
