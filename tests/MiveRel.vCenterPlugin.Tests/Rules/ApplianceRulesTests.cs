/*
 * Checks the appliance helpers against what the local machine holds: the environment record, the
 * machine id, the management interface, the web console certificate thumbprint and event writing.
 * It then checks that a refusing licence manager gives no licence. Last, a console access token
 * from the login route must resolve to its user, while an altered or null token resolves to none.
 * Expected values are read from the same files and logs the helpers use, so the tests hold
 * whatever those files contain.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using LanroLia.Platform.InterfaceProvider.vCenter.Common.Auth;
using MiveRel.vCenter.Utils;
using MiveRel.vCenterPlugin.Common.Appliance;
using MiveRel.vCenterPlugin.Common.Appliance.Models;
using MiveRel.vCenterPlugin.Common.Appliance.Models.Requests;
using Xunit;
using static MiveRel.vCenterPlugin.Tests.StandIns;

namespace MiveRel.vCenterPlugin.Tests.Rules
{
    /// <summary>003/006 against the appliance stand-in: what the appliance holds, its licence and its console users.</summary>
    public class ApplianceRulesTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so EnsureStarted runs before every test in
        /// this class.
        /// </summary>
        public ApplianceRulesTests() => EnsureStarted();

        [Fact]
        public void Appliance_utils_answer_what_the_appliance_holds()
        {
            // The machine id file is the expected value for both the environment's NodeId and
            // GetApplianceUid, so no fixed id is needed.
            var uid = File.ReadAllText("/etc/miverel/machine.uuid");
            var env = ApplianceUtils.GetApplianceEnvironment();
            Assert.Equal(("1.0.0", ServiceState.Ok, uid, "https://127.0.0.1/vcenter/setup"),
                (env.Version, env.State, env.NodeId, env.VCenterPluginSetupEndpoint));
            Assert.Equal(uid, ApplianceUtils.GetApplianceUid());

            var mgmt = ApplianceUtils.GetApplianceManagementInterface();
            Assert.Equal(("127.0.0.1", "lo"), (mgmt.Ip.ToString(), mgmt.Name));

            var cert = X509CertificateLoader.LoadCertificateFromFile("/etc/ssl/certs/miverel/san_and_nas_web_server.crt");
            // The helper must return the thumbprint already in FormatThumbprint's colon form,
            // where bare hex such as AABB becomes AA:BB.
            Assert.Equal(VCenterUtils.FormatThumbprint(cert.Thumbprint), ApplianceUtils.GetApplianceWebConsoleCertificateThumbprint());

            // A fresh Guid makes the message unique, so finding it in the log shows that this call
            // wrote it and not an earlier run.
            var message = "rules event " + Guid.NewGuid();
            Assert.True(ApplianceUtils.WriteApplianceEvent(message, EntityType.vCenterPlugin, "rules"));
            Assert.Contains(message, File.ReadAllText("/tmp/miverel-appliance-standin/console_service.log"));
        }

        [Fact]
        public void Refusing_licence_manager_gives_no_licence()
        {
            var license = ApplianceUtils.GetApplianceLicense();
            Assert.Null(license);
            // ApplianceAllowed must accept the null licence and answer false for the flag rather
            // than throw.
            Assert.False(ApplianceUtils.ApplianceAllowed(ApplianceLicenseFlag.VcenterPluginAllowed, license));
        }

        [Fact]
        public async Task Console_token_gives_its_user_and_a_bad_token_none()
        {
            using var http = new HttpClient();
            var login = await http.PostAsync("http://localhost:8100/api/v2/account/login", new StringContent(
                JsonSerializer.Serialize(new { userName = ConsoleUser, password = ConsolePassword }), Encoding.UTF8, "application/json"));
            var access = JsonDocument.Parse(await login.EnsureSuccessStatusCode().Content.ReadAsStringAsync()).RootElement.GetProperty("access").GetString();
            // VMCService is internal to 006 (GenerateAssemblyInfo is off, so no InternalsVisibleTo): reached by reflection
            var vmc = Activator.CreateInstance(typeof(DtoConsoleUser).Assembly.GetType("LanroLia.Platform.InterfaceProvider.vCenter.Common.VMCService", true)!);
            // The method is looked up and invoked on each call. A null return from Invoke casts to
            // a null DtoConsoleUser, which the asserts below rely on.
            DtoConsoleUser WhoAmI(string token) => (DtoConsoleUser)vmc!.GetType().GetMethod("WhoAmI")!.Invoke(vmc, new object[] { token });

            var user = WhoAmI(access);

            Assert.Equal((ConsoleUser, true), (user.Name, user.IsAuthenticated));
            // One appended character gives a token the service does not accept. A null token must
            // also give null rather than throw.
            Assert.Null(WhoAmI(access + "x"));
            Assert.Null(WhoAmI(null));
        }
    }
}
