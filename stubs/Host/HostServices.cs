// Stand-in for the host: the services of its own that plug-ins take in their constructors.
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Client.Timelines.Messaging;

namespace ManicTime
{
    internal static class HostServices
    {
        public static void Add(IServiceCollection services)
        {
            services.AddSingleton<TimelineTypeRegistry>();
            services.AddSingleton<ITimelineTypeRegistry>(p => p.GetRequiredService<TimelineTypeRegistry>());
            services.AddSingleton<SourceTypeRegistry>();
            services.AddSingleton<ISourceTypeRegistry>(p => p.GetRequiredService<SourceTypeRegistry>());
            services.AddSingleton<ITimelineFactory, TimelineFactory>();
            services.AddSingleton<ITimelineEntityFactory, TimelineEntityFactory>();
            services.AddSingleton<ITranslator, Translator>();
            services.AddSingleton<IPE>();
            services.AddSingleton<TimelinesMessageClient>();
        }
    }
}
