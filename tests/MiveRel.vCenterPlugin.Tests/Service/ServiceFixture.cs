using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using LanroLia.Common.Storage;
using LanroLia.Common.Services;
using LanroLia.Core;
using MiveRel.vCenter.Utils;
using MiveRel.vCenter.Utils.Models;
using MiveRel.vCenter.Utils.Sessions;
using MiveRel.vCenterPlugin.Common;
using MiveRel.vCenterPlugin.Common.Appliance;
using MiveRel.vCenterPlugin.Common.Plugin;
using MiveRel.vCenterPlugin.Common.Plugin.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MiveRel.vCenterPlugin.Tests.Service
{
    /// <summary>The service as Program configures it, started once, with both REST providers on their ports.</summary>
    public sealed class ServiceFixture : IDisposable
    {
        public const string PluginIp = "127.0.0.10";

        private readonly string _dataDir = Directory.CreateTempSubdirectory("vcp-data").FullName;

        public ServiceFixture()
        {
            StandIns.EnsureStarted();
            Start();
        }

        public PlatformHost Platform { get; private set; }

        private void Start()
        {
            var configure = typeof(MiveRel.vCenterPlugin.Service.Program)
                .GetMethod("DoPlatformConfiguration", BindingFlags.NonPublic | BindingFlags.Static);
            Platform = PlatformRunner.Build("MiveRel.vCenterPlugin.Service", new[] { "--data-dir=" + _dataDir },
                cfg => configure.Invoke(null, new object[] { cfg }));
            Platform.Start();
        }

        /// <summary>Stops the service and starts a new one on the same data.</summary>
        public void Restart()
        {
            Platform.Stop();
            Start();
        }

        public HttpClient Setup { get; } = new() { BaseAddress = new Uri("http://localhost:5002/api/v1/") };

        public HttpClient Plugin { get; } = new() { BaseAddress = new Uri("http://localhost:5001/api/v1/") };

        public IPersistStorage Storage => Platform.Services.GetService<IPersistService>().Storage;

        /// <summary>The vCenter credentials as the wizard deploys with them: with the thumbprint validateVcenterCreds answered.</summary>
        public static VCenterCredentials Admin => new()
        {
            Ip = StandIns.VCenterIp, Login = StandIns.AdminUser, Password = StandIns.AdminPassword, Thumbprint = VCenterThumbprint()
        };

        /// <summary>The SHA1 thumbprint of the vCenter stand-in's TLS certificate, read off the connection.</summary>
        public static string VCenterThumbprint()
        {
            using var tcp = new TcpClient(StandIns.VCenterIp, 443);
            using var tls = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
            tls.AuthenticateAsClient(StandIns.VCenterIp);
            return string.Join(":", tls.RemoteCertificate.GetCertHash().Select(b => b.ToString("X2")));
        }

        /// <summary>Setup tokens for the console user: console login, then the setup provider's login by that token.</summary>
        public async Task<JObject> LoginAsync()
        {
            using var console = new HttpClient();
            var consoleTokens = JObject.Parse(await (await console.PostAsync("http://localhost:8100/api/v2/account/login",
                new StringContent($"{{\"userName\":\"{StandIns.ConsoleUser}\",\"password\":\"{StandIns.ConsolePassword}\"}}"))).Content.ReadAsStringAsync());
            var response = await Setup.PostAsJsonAsync("account/login", new { token = (string)consoleTokens["access"] });
            response.EnsureSuccessStatusCode();
            var tokens = JObject.Parse(await response.Content.ReadAsStringAsync());
            Setup.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)tokens["Access"]);
            return tokens;
        }

        public static VCenterExtensionUtils Extensions() =>
            new(VCenterApiSession.ConnectByCreds(StandIns.VCenterIp, StandIns.AdminUser, StandIns.AdminPassword));

        /// <summary>
        /// The deploy that PluginSetupService.InstallPlugin does behind its licence check, for a new multi-appliance
        /// plugin (a registration that an earlier run left in the vCenter stand-in is taken away first).
        /// </summary>
        public VCenterPluginDeployResult DeployPlugin(string version = null)
        {
            var extensions = Extensions();
            if (extensions.FindRegisteredPlugin(ApplicationInfoService.ApplicationUID) != null)
                extensions.UnregisterExtension(ApplicationInfoService.ApplicationUID);
            return VCenterPluginUtils.DeployPlugin(Admin, new VCenterPluginDeploySettings
            {
                Id = ApplicationInfoService.ApplicationUID,
                Company = ApplicationInfoService.VendorName,
                Description = ApplicationInfoService.ApplicationName,
                Summary = ApplicationInfoService.ApplicationDescription,
                Version = version ?? ApplicationInfoService.VersionFull,
                PluginIp = PluginIp,
                PluginCertThumbprint = "",
                PluginManifestUrl = VCenterPluginUtils.GetPluginManifestUrlForMultiAppliance(PluginIp),
                ApplianceUrl = ApplianceUtils.GetExternalApplianceEndpoint(),
                ApplianceCertThumbprint = ApplianceUtils.GetApplianceWebConsoleCertificateThumbprint(),
                ApplianceName = ApplianceUtils.GetApplianceName(),
                ApplianceUid = ApplianceUtils.GetApplianceUid(),
            }, null, Storage, CancellationToken.None);
        }

        /// <summary>Deploys the plugin unless this appliance's registration is stored and registered in vCenter.</summary>
        public void EnsureDeployed()
        {
            if (!new VCenterConfigurationProvider(Platform).GetConfiguration().IsConfigured
                || Extensions().FindRegisteredPlugin(ApplicationInfoService.ApplicationUID) == null)
                DeployPlugin();
        }

        /// <summary>A vCenter UI session of the user, as the vSphere Client hands it to the plugin (gateway URL, session id).</summary>
        public static async Task<(string Gateway, string SessionId)> VCenterUiSessionAsync(string user, string password)
        {
            using var vCenter = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
            vCenter.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(user + ":" + password)));
            var session = JObject.Parse(await (await vCenter.PostAsync($"https://{StandIns.VCenterIp}/rest/com/vmware/cis/session", null)).Content.ReadAsStringAsync());
            return ($"https://{StandIns.VCenterIp}/api/ui", (string)session["value"]);
        }

        /// <summary>Polls tasks/{id} until the task has ended.</summary>
        public static async Task<JObject> WaitForTaskAsync(HttpClient client, string taskId)
        {
            for (var i = 0; i < 120; i++)
            {
                var task = JObject.Parse(await client.GetStringAsync("tasks/" + taskId));
                if ((string)task["state"] != "Running")
                    return task;
                await Task.Delay(500);
            }
            throw new TimeoutException($"task {taskId} still running");
        }

        public void Dispose() => Platform.Stop();
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
