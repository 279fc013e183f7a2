// Stand-in for the host's application log: everything goes to standard error.
namespace Finkit.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteInfo(string message, params object[] args) =>
            Console.Error.WriteLine("info: " + message + (args.Length > 0 ? " " + string.Join(", ", args) : ""));

        public static void WriteError(Exception exception) =>
            Console.Error.WriteLine("error: " + exception.GetType().Name + ": " + exception.Message);
    }
}
