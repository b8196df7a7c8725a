/*
 * Builds the platform from the arguments and serves both as its configuration and as its running
 * view. The constructor reads the parameters and registers the persist, plugins and appliance
 * services, then calls a partial hook for more; the application then registers services and binds
 * components. Start first creates every registered service, logging failures without stopping,
 * then creates each bound type and starts it in binding order; a failed start stops those already
 * running and throws PlatformException. Stop stops them in reverse order.
 */
using LanroLia.Common;
using LanroLia.Common.Configuration;
using LanroLia.Common.Exceptions;
using LanroLia.Common.Log;
using LanroLia.Common.Services;
using LanroLia.Common.Storage;
using NLog;

namespace LanroLia.Core
{
    /// <summary>The platform: its parameters, services and components.</summary>
    public sealed partial class PlatformHost : IPlatform, IPlatformConfiguration
    {
        /// <summary>
        /// Only the presence of '--stub' counts; any value given to it is ignored.
        /// </summary>
        public const string StubModeParameter = "stub";

        private static readonly ILogger Log = PlatformLogManager.GetDefaultLogger("Platform");

        /// <summary>
        /// Holds only components whose Start returned, in start order; every access takes _sync.
        /// </summary>
        private readonly List<IPlatformComponent> _components = new();
        private readonly object _sync = new();

        public PlatformHost(string appName, string[] args)
        {
            AppName = appName;
            Parameters = new PlatformParameters(args);
            IsStubMode = Parameters.Exists(StubModeParameter);
            Services = new PlatformServices();
            PlatformComponents = new PlatformComponentCollection();
            // Copied once, so a later change to PlatformDirectories.DataDirectory does not move
            // this host's data.
            DataDirectory = PlatformDirectories.DataDirectory;

            RegisterService<IPersistService>(cfg => new PersistService(DataDirectory));
            // The lambda reads Components on each lookup, so the plugins service sees the
            // components started at that moment.
            RegisterService<IPluginsService>(cfg => new PluginsService(() => Components));
            RegisterService<IPlatformApplianceManagementService>(cfg => new PlatformApplianceManagementService());
            // When no partial declaration implements it, this call does nothing.
            RegisterPlatformServices(this);
        }

        public string AppName { get; }

        public string BuildVersion { get; set; }

        public bool IsStubMode { get; }

        public string DataDirectory { get; }

        public PlatformParameters Parameters { get; }

        public PlatformServices Services { get; }

        public PlatformComponentCollection PlatformComponents { get; }

        /// <summary>The started components.</summary>
        public IReadOnlyList<IPlatformComponent> Components
        {
            get
            {
                lock (_sync)
                {
                    // Returns a copy so that callers can enumerate it while components are added
                    // or removed.
                    return _components.ToArray();
                }
            }
        }

        public void RegisterService<T>(Func<IPlatformConfiguration, T> factory) where T : class
        {
            // Each factory receives this host as its configuration and runs only on the first
            // lookup.
            Services.Register(typeof(T), () => factory(this));
        }

        /// <summary>Creates the registered services, then creates and starts every bound component.</summary>
        public void Start()
        {
            Log.Info($"Starting {AppName} {BuildVersion} (stub mode: {IsStubMode}, data: '{DataDirectory}')");

            // Takes a fixed list of types first, so services that factories register during this
            // loop are not created here.
            foreach (var serviceType in Services.ServiceTypes.ToArray())
            {
                try
                {
                    // The result is discarded, and the call only forces creation; a failed factory
                    // is logged and skipped, and its exception is thrown again on later lookups of
                    // that type.
                    Services.GetService(serviceType);
                }
                catch (Exception e)
                {
                    Log.Error(e, $"Failed to create platform service '{serviceType.Name}'");
                }
            }

            foreach (var componentType in PlatformComponents.BoundTypes)
            {
                IPlatformComponent component;
                try
                {
                    Log.Info($"Starting component '{componentType.FullName}'");
                    component = (IPlatformComponent)Activator.CreateInstance(componentType);
                    component!.Start(this);
                }
                catch (Exception e)
                {
                    Log.Error(e, $"Failed to start component '{componentType.FullName}'");
                    // The failing component was never added, so Stop reaches only the components
                    // started earlier.
                    Stop();
                    throw new PlatformException($"Failed to start component '{componentType.FullName}': {e.Message}", e);
                }

                lock (_sync)
                {
                    _components.Add(component);
                }

                Log.Info($"Component '{componentType.FullName}' started");
            }

            Log.Info($"{AppName} started");
        }

        /// <summary>Stops the started components in reverse order.</summary>
        public void Stop()
        {
            IPlatformComponent[] components;
            lock (_sync)
            {
                components = _components.ToArray();
                _components.Clear();
            }

            // Components bound as A, B, C stop as C, B, A; a failure is logged and the rest still
            // stop.
            foreach (var component in components.Reverse())
            {
                try
                {
                    Log.Info($"Stopping component '{component.GetType().FullName}'");
                    component.Stop();
                }
                catch (Exception e)
                {
                    Log.Error(e, $"Failed to stop component '{component.GetType().FullName}'");
                }
            }
        }

        /// <summary>
        ///     Registers the platform services written in other parts of the platform (e.g. <c>ITaskService</c>):
        ///     implement it in a partial declaration of this class.
        /// </summary>
        static partial void RegisterPlatformServices(IPlatformConfiguration cfg);
    }
}
