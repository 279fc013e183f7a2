// Stand-in for the host's plug-in contracts and its plug-in loader.
using System.Reflection;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Finkit.ManicTime.Shared.Plugins
{
    /// <summary>Marks the class that the host creates once for a plug-in, after all services are registered.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    /// <summary>Where a plug-in is installed (AssemblyDir) and where it keeps its own files (ContentDir).</summary>
    public class PluginContext(string spec, string assemblyDir, string contentDir)
    {
        public string Spec { get; } = spec;
        public string AssemblyDir { get; } = assemblyDir;
        public string ContentDir { get; } = contentDir;
    }
}

namespace ManicTime
{
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }

    /// <summary>
    /// Loads the plug-ins the way the host does: every plug-in assembly beside this one, each part's
    /// IServiceConfigurator, then the provider, then each [Plugin] class.
    /// </summary>
    public sealed class PluginHost : IDisposable
    {
        public ServiceProvider Services { get; }
        public IReadOnlyList<object> Plugins { get; }

        private PluginHost(ServiceProvider services, IReadOnlyList<object> plugins)
        {
            Services = services;
            Plugins = plugins;
        }

        public static PluginHost Start(GlobalAppSettings settings)
        {
            var assemblies = Directory.GetFiles(AppContext.BaseDirectory, "*Plugins.*.dll")
                .Select(Assembly.LoadFrom).OrderBy(a => a.GetName().Name).ToArray();
            var types = assemblies.ToDictionary(a => a, a => LoadableTypes(a).ToArray());
            var dataDir = settings.GetSnapshot().DataDir();
            Finkit.ManicTime.Shared.Helpers.DateTimeHelper.DayStartShift = settings.GetSnapshot().GetDayStartShift();
            settings.Subscribe(s => Finkit.ManicTime.Shared.Helpers.DateTimeHelper.DayStartShift = s.GetDayStartShift());
            var contexts = assemblies.ToDictionary(a => a, a => new PluginContext(a.GetName().Name,
                Path.GetDirectoryName(a.Location), Path.Combine(dataDir, "Plugins", a.GetName().Name)));

            var services = new ServiceCollection();
            services.AddLogging();
            services.AddSingleton(settings);
            HostServices.Add(services);
            using (var configuring = services.BuildServiceProvider())
            {
                foreach (var assembly in assemblies)
                {
                    foreach (var type in types[assembly].Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
                        ((IServiceConfigurator)Create(configuring, type, contexts[assembly])).ConfigureServices(services);
                }
            }

            var provider = services.BuildServiceProvider();
            var plugins = assemblies
                .SelectMany(a => types[a].Where(t => t.GetCustomAttribute<PluginAttribute>() != null).Select(t => (a, t)))
                .Select(p => Create(provider, p.t, contexts[p.a]))
                .ToList();
            return new PluginHost(provider, plugins);
        }

        /// <summary>The document retrievers in the order the host asks them.</summary>
        public IEnumerable<IDocumentRetreiver> DocumentRetreivers =>
            Services.GetServices<IDocumentRetreiver>().OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0);

        public IEnumerable<ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking.IApplicationStatusProvider> StatusProviders =>
            Services.GetServices<ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking.IApplicationStatusProvider>();

        /// <summary>The types that load here: the WPF views of a part do not, and are passed over.</summary>
        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        private static object Create(IServiceProvider provider, Type type, PluginContext context)
        {
            var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            var arguments = constructor.GetParameters().Select(p =>
                p.ParameterType == typeof(PluginContext) ? context
                : p.ParameterType.IsGenericType && p.ParameterType.GetGenericTypeDefinition() == typeof(Func<>) ? CreateFactory(provider, p.ParameterType.GetGenericArguments()[0])
                : provider.GetRequiredService(p.ParameterType)).ToArray();
            return constructor.Invoke(arguments);
        }

        private static Delegate CreateFactory(IServiceProvider provider, Type type)
        {
            var resolve = typeof(ServiceProviderServiceExtensions).GetMethod(nameof(ServiceProviderServiceExtensions.GetRequiredService), [typeof(IServiceProvider)])!.MakeGenericMethod(type);
            return Delegate.CreateDelegate(typeof(Func<>).MakeGenericType(type), provider, resolve);
        }

        public void Dispose()
        {
            foreach (var plugin in Plugins.OfType<IDisposable>())
                plugin.Dispose();
            Services.Dispose();
        }
    }
}
