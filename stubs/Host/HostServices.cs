// Stand-in for the host: the services of its own that plug-ins take in their constructors.
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime
{
    internal static class HostServices
    {
        public static void Add(IServiceCollection services)
        {
        }
    }
}
