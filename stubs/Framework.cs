// Stand-in for the host CMS's start-up: service location, [Options] binding and the run of
// [InitializableModule] classes. It is not the CMS itself; see README.md.
using System.Reflection;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace EPiServer.ServiceLocation
{
    public class ServiceLocator(IServiceProvider services)
    {
        public static ServiceLocator Current { get; set; } = null!;

        public T GetInstance<T>() where T : notnull => services.GetRequiredService<T>();
    }

    public record ServiceLocationHelper(ServiceLocator Advanced);

    /// <summary>Binds the class to the settings section "{ConfigurationSection}:{class name less "Options"}".</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class OptionsAttribute : Attribute
    {
        public string ConfigurationSection { get; set; } = "";
    }

    internal class ConfigureFromOptionsAttribute<T>(IConfiguration configuration) : IConfigureOptions<T> where T : class
    {
        public void Configure(T options)
        {
            if (typeof(T).GetCustomAttribute<OptionsAttribute>() is { } attribute)
            {
                var name = typeof(T).Name;
                configuration.GetSection($"{attribute.ConfigurationSection}:{(name.EndsWith("Options") ? name[..^"Options".Length] : name)}").Bind(options);
            }
        }
    }
}

namespace EPiServer.Framework
{
    [AttributeUsage(AttributeTargets.Class)]
    public class InitializableModuleAttribute : Attribute
    {
    }
}

namespace EPiServer.Framework.Initialization
{
    public interface IInitializableModule
    {
        void Initialize(InitializationEngine context);
        void Uninitialize(InitializationEngine context);
    }

    public class InitializationEngine(IServiceProvider services)
    {
        public ServiceLocationHelper Locate { get; } = new(new ServiceLocator(services));

        /// <summary>The classes marked with the attribute in the assemblies that build on the stand-in.</summary>
        internal static IEnumerable<Type> TypesWith<TAttribute>() where TAttribute : Attribute =>
            AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == typeof(TAttribute).Assembly.GetName().Name))
                .SelectMany(a => a.GetTypes())
                .Where(t => t.IsDefined(typeof(TAttribute), false));
    }

    /// <summary>Initializes the [InitializableModule] classes at start-up and uninitializes them at shutdown.</summary>
    internal class InitializationHost(IServiceProvider services) : IHostedService
    {
        private readonly InitializationEngine _engine = new(services);
        private List<IInitializableModule> _modules = [];

        public Task StartAsync(CancellationToken cancellationToken)
        {
            ServiceLocator.Current = _engine.Locate.Advanced;
            // Modules run in the order that reflection finds them. The CMS orders them by their
            // ModuleDependency attributes.
            _modules = InitializationEngine.TypesWith<InitializableModuleAttribute>()
                .Select(t => (IInitializableModule)Activator.CreateInstance(t, true)!)
                .ToList();
            _modules.ForEach(m => m.Initialize(_engine));
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _modules.ForEach(m => m.Uninitialize(_engine));
            return Task.CompletedTask;
        }
    }
}
