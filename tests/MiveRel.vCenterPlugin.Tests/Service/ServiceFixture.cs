using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using LanroLia.Common.Storage;
using LanroLia.Common.Services;
using LanroLia.Core;
using MiveRel.vCenter.Utils.Models;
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

        public ServiceFixture()
        {
            StandIns.EnsureStarted();
            var configure = typeof(MiveRel.vCenterPlugin.Service.Program)
                .GetMethod("DoPlatformConfiguration", BindingFlags.NonPublic | BindingFlags.Static);
            Platform = PlatformRunner.Build("MiveRel.vCenterPlugin.Service",
                new[] { "--data-dir=" + Directory.CreateTempSubdirectory("vcp-data").FullName },
                cfg => configure.Invoke(null, new object[] { cfg }));
            Platform.Start();
        }

        public PlatformHost Platform { get; }

        public HttpClient Setup { get; } = new() { BaseAddress = new Uri("http://localhost:5002/api/v1/") };

        public HttpClient Plugin { get; } = new() { BaseAddress = new Uri("http://localhost:5001/api/v1/") };

        public IPersistStorage Storage => Platform.Services.GetService<IPersistService>().Storage;

        public static VCenterCredentials Admin => new()
        {
            Ip = StandIns.VCenterIp, Login = StandIns.AdminUser, Password = StandIns.AdminPassword
        };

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

        /// <summary>The deploy that PluginSetupService.InstallPlugin does behind its licence check, for a new multi-appliance plugin.</summary>
        public VCenterPluginDeployResult DeployPlugin() =>
            VCenterPluginUtils.DeployPlugin(Admin, new VCenterPluginDeploySettings
            {
                Id = ApplicationInfoService.ApplicationUID,
                Company = ApplicationInfoService.VendorName,
                Description = ApplicationInfoService.ApplicationName,
                Summary = ApplicationInfoService.ApplicationDescription,
                Version = ApplicationInfoService.VersionFull,
                PluginIp = PluginIp,
                PluginCertThumbprint = "",
                PluginManifestUrl = VCenterPluginUtils.GetPluginManifestUrlForMultiAppliance(PluginIp),
                ApplianceUrl = ApplianceUtils.GetExternalApplianceEndpoint(),
                ApplianceCertThumbprint = ApplianceUtils.GetApplianceWebConsoleCertificateThumbprint(),
                ApplianceName = ApplianceUtils.GetApplianceName(),
                ApplianceUid = ApplianceUtils.GetApplianceUid(),
            }, null, Storage, CancellationToken.None);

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
