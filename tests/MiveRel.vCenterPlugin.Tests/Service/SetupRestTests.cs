using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using LanroLia.Common.Storage;
using MiveRel.vCenter.Utils;
using MiveRel.vCenterPlugin.Common;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MiveRel.vCenterPlugin.Tests.Service
{
    /// <summary>The setup wizard REST (localhost:5002) over HTTP, against the stand-ins.</summary>
    [Collection("service")]
    public class SetupRestTests
    {
        private readonly ServiceFixture _service;

        public SetupRestTests(ServiceFixture service)
        {
            _service = service;
        }

        /// <summary>
        /// The password is sent as Base64 of its UTF-8 bytes, so "wrong" goes out as "d3Jvbmc=";
        /// the ip and login stay plain.
        /// </summary>
        private static object Creds(string password) => new
        {
            ip = StandIns.VCenterIp,
            login = StandIns.AdminUser,
            password = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(password)),
        };

        /// <summary>
        /// The body is parsed whatever the status code, so callers check fields such as status or
        /// error instead; a body that is not JSON makes JObject.Parse throw.
        /// </summary>
        private async Task<JObject> PostAsync(string route, object body)
        {
            var response = await _service.Setup.PostAsJsonAsync(route, body);
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task Login_and_renew_token_give_setup_tokens_that_authorize()
        {
            // An earlier test may have left a bearer token on the shared client, and these first
            // calls must go without one.
            _service.Setup.DefaultRequestHeaders.Authorization = null;
            Assert.Equal(HttpStatusCode.Unauthorized, (await _service.Setup.GetAsync("setup/pluginBuildInfo")).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized,
                (await _service.Setup.PostAsJsonAsync("account/login", new { token = "not-a-console-token" })).StatusCode);

            var tokens = await _service.LoginAsync();
            var buildInfo = JObject.Parse(await _service.Setup.GetStringAsync("setup/pluginBuildInfo"));
            Assert.Equal(ApplicationInfoService.VersionFull, (string)buildInfo["version"]);

            // The Renew token from the login is traded for a new pair, whose Access token must
            // differ from the first.
            var renewed = await _service.Setup.PostAsJsonAsync("account/renew_token", new { refreshToken = (string)tokens["Renew"] });
            Assert.Equal(HttpStatusCode.OK, renewed.StatusCode);
            Assert.NotEqual((string)tokens["Access"], (string)JObject.Parse(await renewed.Content.ReadAsStringAsync())["Access"]);
        }

        [Fact]
        public async Task Settings_state_appliance_info_and_plugin_ip_answer()
        {
            await _service.LoginAsync();
            Assert.NotNull(JObject.Parse(await _service.Setup.GetStringAsync("setup")));

            // Setting step 3 and reading it back shows the service keeps the wizard step between
            // calls.
            Assert.Equal(HttpStatusCode.OK, (await _service.Setup.PostAsJsonAsync("setup/state", new { step = 3 })).StatusCode);
            Assert.Equal(3, (int)JObject.Parse(await _service.Setup.GetStringAsync("setup/state"))["step"]);

            var appliance = JObject.Parse(await _service.Setup.GetStringAsync("setup/applianceInfo"));
            // The file's text is compared as it is, with nothing trimmed, so the id must match it
            // character for character.
            Assert.Equal(File.ReadAllText("/etc/miverel/machine.uuid"), (string)appliance["id"]);

            // This is ServiceFixture.PluginIp, which the service reports as IN_USE; a string that
            // is no address gets INVALID_ADDRESS instead.
            Assert.Equal("IN_USE", (string)(await PostAsync("setup/validatePluginIp", new { pluginIp = "127.0.0.10" }))["status"]);
            Assert.Equal("INVALID_ADDRESS", (string)(await PostAsync("setup/validatePluginIp", new { pluginIp = "no-address" }))["status"]);
        }

        [Fact]
        public async Task ValidateVcenterCreds_answers_the_thumbprint_or_an_error()
        {
            await _service.LoginAsync();
            var valid = await PostAsync("setup/validateVcenterCreds", Creds(StandIns.AdminPassword));
            // The thumbprint must equal the one the fixture reads off the TLS connection: the SHA1
            // hash as uppercase hex pairs joined by colons.
            Assert.Equal(ServiceFixture.VCenterThumbprint(), (string)valid["thumbprint"]);

            var wrong = await PostAsync("setup/validateVcenterCreds", Creds("wrong"));
            Assert.Null((string)wrong["thumbprint"]);
            Assert.Equal("NOT_AUTHORIZED", (string)wrong["error"]["errorCode"]);
        }

        [Fact]
        public async Task Deploy_is_refused_by_the_licence_with_a_downloadable_log_bundle()
        {
            await _service.LoginAsync();
            var task = await PostAsync("setup/deploy", new { vCenter = Creds(StandIns.AdminPassword) });
            // The licence refuses the deploy, so the task ends as Failed, and its nested result
            // holds the URL of a zip of logs.
            var done = await ServiceFixture.WaitForTaskAsync(_service.Setup, (string)task["id"]);

            Assert.Equal("Failed", (string)done["state"]);
            var bundleUrl = (string)done["result"]["result"];
            // Certificate checks are turned off so the log bundle can be fetched over HTTPS.
            using var https = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
            using var zip = new ZipArchive(await https.GetStreamAsync(bundleUrl));
            Assert.Contains(zip.Entries, e => e.Name == "vCenterPlugin.log");
            // The refused deploy must leave no registration behind in vCenter.
            Assert.Null(ServiceFixture.Extensions().FindRegisteredPlugin(ApplicationInfoService.ApplicationUID));
        }

        [Fact]
        public async Task Deployed_plugin_is_reported_installed_and_remove_takes_it_away()
        {
            await _service.LoginAsync();
            // The fixture deploys directly, without the licence check that makes setup/deploy
            // fail.
            _service.DeployPlugin();
            var extensions = ServiceFixture.Extensions();
            Assert.NotNull(extensions.FindRegisteredPlugin(ApplicationInfoService.ApplicationUID));

            var installed = await PostAsync("setup/checkPluginInstalled", Creds(StandIns.AdminPassword));
            Assert.Equal(ApplicationInfoService.ApplicationUID, (string)installed["id"]);
            Assert.Equal("READY", (string)installed["appliances"][0]["state"]);

            var removal = JObject.Parse(await (await _service.Setup.PostAsync("setup/remove", null)).Content.ReadAsStringAsync());
            // Waits at most 60 × 500 ms = 30 s for the stored configuration to be cleared.
            for (var i = 0; i < 60 && new VCenterConfigurationProvider(_service.Platform).GetConfiguration().IsConfigured; i++)
                await Task.Delay(500);
            await _service.LoginAsync(); // the removal revokes the console sessions opened by token
            Assert.Equal("Completed", (string)(await ServiceFixture.WaitForTaskAsync(_service.Setup, (string)removal["id"]))["state"]);
            Assert.Null(extensions.FindRegisteredPlugin(ApplicationInfoService.ApplicationUID));
            Assert.False(new VCenterConfigurationProvider(_service.Platform).GetConfiguration().IsConfigured);
        }

        [Fact]
        public async Task Upgrade_task_is_read_and_cancelled_through_tasks_route()
        {
            await _service.LoginAsync();
            // the upgrade looks at its cancellation once, half a second after it starts: a slow DELETE may miss it
            string state = null;
            // At most three tries, and the loop stops as soon as one of them ends Canceled.
            for (var attempt = 0; attempt < 3 && state != "Canceled"; attempt++)
            {
                var task = await PostAsync("setup/upgrade", new { vCenter = Creds(StandIns.AdminPassword) });
                var cancel = JObject.Parse(await (await _service.Setup.DeleteAsync("tasks/" + task["id"])).Content.ReadAsStringAsync());
                Assert.Equal((string)task["id"], (string)cancel["id"]);
                state = (string)(await ServiceFixture.WaitForTaskAsync(_service.Setup, (string)task["id"]))["state"];
            }
            Assert.Equal("Canceled", state);
            // A task id that does not exist gives 404 rather than a task body.
            Assert.Equal(HttpStatusCode.NotFound, (await _service.Setup.GetAsync("tasks/unknown")).StatusCode);
        }
    }
}
