/*
 * A platform component that runs an ASP.NET Core web host for a REST provider. Start asks the
 * derived class for its settings, picks the listen URL, and builds a host with NLog logging and a
 * no-op host lifetime. It then lets the derived class configure the web host and starts the host.
 * Stop removes the host atomically, then stops and disposes it.
 */
using LanroLia.Common.ComponentModel;
using LanroLia.Common.InterfaceProvider.Rest.Configuration;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NLog.Extensions.Logging;

namespace LanroLia.Common.InterfaceProvider.Rest
{
    /// <summary>
    /// A platform component that serves a REST API: started by the platform, it loads its settings and runs an
    /// ASP.NET Core host on <see cref="InterfaceProviderRestSettings.API_port"/>.
    /// </summary>
    public abstract class InterfaceProviderRest : IPlatformComponent
    {
        private IHost _host;

        protected InterfaceProviderRest(ComponentInfo info, NLog.ILogger logger = null)
        {
            Info = info;
            Logger = logger ?? global::LanroLia.Common.Log.PlatformLogManager.GetDefaultLogger(info.Name);
        }

        public ComponentInfo Info { get; }

        public string Uid => Info.Uid.Uid;

        protected NLog.ILogger Logger { get; }

        protected abstract IWebHostBuilder ConfigureAspCore(IWebHostBuilder webHost, InterfaceProviderRestSettings settings);

        protected abstract InterfaceProviderRestSettings LoadSettings(IPlatform platform);

        public void Start(IPlatform platform)
        {
            var settings = LoadSettings(platform);
            var url = settings.API_Endpoint?.UseLocalHost == false
                ? $"http://*:{settings.API_port}"
                : $"http://localhost:{settings.API_port}";

            _host = new HostBuilder()
                .ConfigureServices(services => services.AddSingleton<IHostLifetime, PlatformHostLifetime>())
                .ConfigureLogging(logging => logging.ClearProviders().AddNLog())
                .ConfigureWebHost(webHost =>
                {
                    webHost.UseKestrel().UseUrls(url).UseContentRoot(Directory.GetCurrentDirectory());
                    ConfigureAspCore(webHost, settings);
                    // This is read after ConfigureAspCore, so a web root that the derived class
                    // sets is created on disk before the host starts.
                    var webRoot = webHost.GetSetting(WebHostDefaults.WebRootKey);
                    if (!string.IsNullOrEmpty(webRoot))
                        Directory.CreateDirectory(Path.GetFullPath(webRoot));
                })
                .Build();
            _host.Start();
            Logger.Info($"'{Info.Name}' is listening on {url}");
        }

        public void Stop()
        {
            // Exchange makes Stop run once: a second or concurrent call gets null and returns.
            var host = Interlocked.Exchange(ref _host, null);
            if (host == null)
                return;
            // This blocks the caller until the host has stopped.
            host.StopAsync().GetAwaiter().GetResult();
            host.Dispose();
            Logger.Info($"'{Info.Name}' stopped");
        }

        /// <summary>The platform, not the host, decides when to stop.</summary>
        private sealed class PlatformHostLifetime : IHostLifetime
        {
            public System.Threading.Tasks.Task WaitForStartAsync(CancellationToken cancellationToken) => System.Threading.Tasks.Task.CompletedTask;

            public System.Threading.Tasks.Task StopAsync(CancellationToken cancellationToken) => System.Threading.Tasks.Task.CompletedTask;
        }
    }
}
