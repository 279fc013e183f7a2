// Stand-in for the host's tracker SDK: the application status providers that tracker plug-ins implement.
namespace ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking
{
    public enum ApplicationStatus
    {
        Active,
        Private
    }

    public enum ApplicationStatusCacheOption
    {
        None,
        Inherit
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ApplicationStatusProviderAttribute : Attribute
    {
        public ApplicationStatusCacheOption ApplicationStatusCacheOption { get; set; }
    }

    public class ActiveProcess
    {
        public string ProcessName { get; set; }
        public int? ProductMajorPart { get; set; }
    }

    public interface IApplicationStatusProvider
    {
        /// <summary>The window's status, or null when the provider makes no claim about it.</summary>
        ApplicationStatus? GetApplicationStatus(ActiveProcess process, IntPtr windowHandle);
    }
}

namespace Finkit.ManicTime.Shared
{
    public static class ObjectExtensions
    {
        public static bool IsAnyOf<T>(this T value, IEnumerable<T> values) => values.Contains(value);
    }
}
