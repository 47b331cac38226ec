/*
 * Stand-in for the CMS's module start-up: the module contract, its dependency attribute, the
 * container context and the initialization engine. The engine scans the assemblies it is given for
 * modules, orders each after the modules its [ModuleDependency] attributes name, lets them add to
 * the host's services, then runs Initialize at start and Uninitialize, in reverse, at stop.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using EPiServer.Framework.Initialization;
using EPiServer.Framework;
using EPiServer.ServiceLocation;

namespace EPiServer.ServiceLocation
{
    public class ServiceConfigurationContext(IServiceCollection services)
    {
        public IServiceCollection Services { get; } = services;
    }
}

namespace EPiServer.Framework
{
    public interface IConfigurableModule
    {
        void ConfigureContainer(ServiceConfigurationContext context);
        void Initialize(InitializationEngine context);
        void Uninitialize(InitializationEngine context);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ModuleDependencyAttribute(params Type[] dependencies) : Attribute
    {
        public Type[] Dependencies { get; } = dependencies;
    }
}

namespace EPiServer.Framework.Initialization
{
    public class InitializationEngine
    {
        private readonly List<IConfigurableModule> _modules = new();

        public InitializationEngine(params Assembly[] assemblies)
        {
            foreach (var type in assemblies.SelectMany(a => a.GetTypes()))
                Add(type);
        }

        // Depth first: a module's dependencies are added before it, even when they live in an
        // assembly that was not scanned.
        private void Add(Type type)
        {
            if (!typeof(IConfigurableModule).IsAssignableFrom(type) || type.IsAbstract
                || _modules.Any(m => m.GetType() == type))
                return;
            foreach (var dependency in type.GetCustomAttributes<ModuleDependencyAttribute>()
                .SelectMany(a => a.Dependencies))
                Add(dependency);
            _modules.Add((IConfigurableModule)Activator.CreateInstance(type)!);
        }

        public void ConfigureContainer(IServiceCollection services)
        {
            var context = new ServiceConfigurationContext(services);
            _modules.ForEach(m => m.ConfigureContainer(context));
        }

        public void Initialize() => _modules.ForEach(m => m.Initialize(this));

        public void Uninitialize() => Enumerable.Reverse(_modules).ToList().ForEach(m => m.Uninitialize(this));
    }
}

namespace EPiServer.Shell.UI
{
    // The shell UI module that add-ons start after; the stand-in has no shell UI to set up.
    public class InitializationModule : IConfigurableModule
    {
        public void ConfigureContainer(ServiceConfigurationContext context) { }
        public void Initialize(InitializationEngine context) { }
        public void Uninitialize(InitializationEngine context) { }
    }
}
