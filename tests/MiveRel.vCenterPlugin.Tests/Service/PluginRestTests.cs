/*
 * Calls the plugin service's REST routes over HTTP through the fixture's client, after
 * EnsureDeployed runs for each test. Routes that act for a vCenter user get the UI session's
 * gateway URL and session id as headers; other routes go without them. Long-running routes reply
 * with a task id that WaitForTaskAsync follows to its end. Registration changes are made and read
 * back through ServiceFixture.Extensions(). The tests share one xUnit collection, so they do not
 * run in parallel and they share the ServiceFixture.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using MiveRel.vCenter.Utils;
using MiveRel.vCenter.Utils.Models;
using MiveRel.vCenterPlugin.Common;
using MiveRel.vCenterPlugin.Common.Appliance;
using MiveRel.vCenterPlugin.Common.Plugin;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MiveRel.vCenterPlugin.Tests.Service
{
    /// <summary>The plugin REST (localhost:5001) over HTTP, with this appliance's plugin registered in the vCenter stand-in.</summary>
    [Collection("service")]
    public class PluginRestTests
    {
        private readonly ServiceFixture _service;

        public PluginRestTests(ServiceFixture service)
        {
            _service = service;
            _service.EnsureDeployed();
        }

        /// <summary>
        /// Routes are relative to the client's base address. A null body sends no content, and a
        /// session adds the two headers that the session routes need.
        /// </summary>
        private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string route, object body = null, (string Gateway, string SessionId)? session = null)
        {
            var request = new HttpRequestMessage(method, route) { Content = body == null ? null : JsonContent.Create(body) };
            if (session != null)
            {
                request.Headers.Add("vmware-api-gateway-url", session.Value.Gateway);
                request.Headers.Add("vmware-api-session-id", session.Value.SessionId);
            }
            return await _service.Plugin.SendAsync(request);
        }

        /// <summary>
        /// Parses the body as JSON without checking the status, so error bodies are parsed too; an
        /// empty body would throw.
        /// </summary>
        private async Task<JToken> JsonAsync(HttpMethod method, string route, object body = null, (string, string)? session = null) =>
            JToken.Parse(await (await SendAsync(method, route, body, session)).Content.ReadAsStringAsync());

        /// <summary>
        /// Password fields are sent as base64 over their UTF-8 bytes.
        /// </summary>
        private static string Base64(string text) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text));

        [Fact]
        public async Task Plugin_info_and_session_validation_follow_the_registration_and_the_user()
        {
            var info = await JsonAsync(HttpMethod.Get, "pluginInfo");
            // With the plugin registered, pluginInfo reports installed along with the vCenter IP.
            Assert.Equal("installed", (string)info["status"]);
            Assert.Equal(StandIns.VCenterIp, (string)info["vcenterIp"]);

            var admin = await ServiceFixture.VCenterUiSessionAsync(StandIns.AdminUser, StandIns.AdminPassword);
            var valid = await JsonAsync(HttpMethod.Post, "validateSession", session: admin);
            Assert.Equal(("Ok", StandIns.AdminUser), ((string)valid["status"], (string)valid["user"]));

            var readOnly = await ServiceFixture.VCenterUiSessionAsync(StandIns.ReadOnlyUser, StandIns.ReadOnlyPassword);
            // A user without privileges gives NoPrivileges, an unknown session id gives Expired,
            // and a request with no session headers gives InvalidData.
            Assert.Equal("NoPrivileges", (string)(await JsonAsync(HttpMethod.Post, "validateSession", session: readOnly))["status"]);
            Assert.Equal("Expired", (string)(await JsonAsync(HttpMethod.Post, "validateSession", session: (admin.Gateway, "unknown")))["status"]);
            Assert.Equal("InvalidData", (string)(await JsonAsync(HttpMethod.Post, "validateSession"))["status"]);
        }

        [Fact]
        public async Task Default_vCenter_user_changes_only_to_a_privileged_user_who_logs_in()
        {
            // The default user read from the Login property is the admin user.
            Assert.Equal(StandIns.AdminUser, (string)(await JsonAsync(HttpMethod.Get, "defaultVCenterUser"))["Login"]);

            // A read-only user who can log in is refused with 403 and a wrong password with 401;
            // only a privileged login that succeeds gets 200.
            Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(HttpMethod.Put, "defaultVCenterUser",
                new { login = StandIns.ReadOnlyUser, password = Base64(StandIns.ReadOnlyPassword) })).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await SendAsync(HttpMethod.Put, "defaultVCenterUser",
                new { login = StandIns.AdminUser, password = Base64("wrong") })).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Put, "defaultVCenterUser",
                new { login = StandIns.AdminUser, password = Base64(StandIns.AdminPassword) })).StatusCode);
        }

        [Fact]
        public async Task Appliance_and_cluster_routes_answer_from_the_vCenter_registration()
        {
            var admin = await ServiceFixture.VCenterUiSessionAsync(StandIns.AdminUser, StandIns.AdminPassword);
            var uid = ApplianceUtils.GetApplianceUid();
            // The appliance route answers with the local uid without a session, while the cluster
            // appliance list is read with the admin session.
            Assert.Equal(uid, (string)(await JsonAsync(HttpMethod.Get, "appliance"))["uid"]);
            Assert.Contains((await JsonAsync(HttpMethod.Get, "cluster/appliances", session: admin)).Children(), a => (string)a["uid"] == uid);
            Assert.Equal(StandIns.VCenterIp, (string)(await JsonAsync(HttpMethod.Get, "cluster/appliance"))["status"]["installedVCenter"]["ip"]);

            // Health for the local IP reports the appliance as bound, while an empty ip parameter
            // gives 500.
            var health = await JsonAsync(HttpMethod.Get, "cluster/health/appliances?ip=127.0.0.1", session: admin);
            Assert.True((bool)health["isBound"]);
            Assert.Equal(HttpStatusCode.InternalServerError, (await SendAsync(HttpMethod.Get, "cluster/health/appliances?ip=", session: admin)).StatusCode);

            // The info route returns the plugin certificate thumbprint under certThumbrint.
            Assert.Equal(VCenterPluginUtils.GetPluginCertificateThumbprint(false), (string)(await JsonAsync(HttpMethod.Get, "cluster/certificate/info"))["certThumbrint"]);
            // A bare request for the certificate body is refused with 401.
            Assert.Equal(HttpStatusCode.Unauthorized, (await SendAsync(HttpMethod.Get, "cluster/certificate")).StatusCode);
            var request = new HttpRequestMessage(HttpMethod.Get, "cluster/certificate");
            // With the forwarded address set to the local one and the web console certificate
            // thumbprint as fingerprint, the route returns a PEM certificate.
            request.Headers.Add("X-Forwarded-For", "127.0.0.1");
            request.Headers.Add("X-SSL-Cert-Fingerprint", ApplianceUtils.GetApplianceWebConsoleCertificateThumbprint());
            var security = JObject.Parse(await (await _service.Plugin.SendAsync(request)).Content.ReadAsStringAsync());
            Assert.StartsWith("-----BEGIN CERTIFICATE-----", (string)security["certBody"]);

            // Both pulse routes answer 200; only the appliance pulse is sent with a session.
            Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Post, "appliance/plugin/pulse", session: admin)).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Post, "cluster/tweak/pulse")).StatusCode);
        }

        [Fact]
        public async Task Notifications_restore_this_appliance_within_vCenter()
        {
            var uid = ApplianceUtils.GetApplianceUid();
            // Finds this appliance's entry by uid; Single throws if it is missing or appears
            // twice.
            VCenterApplianceInfo Registered() => ServiceFixture.Extensions()
                .FindRegisteredPlugin(ApplicationInfoService.ApplicationUID).Appliances.Single(a => a.Uid == uid);
            // Reads, changes and writes back the entry matched by uid, so the registration drifts
            // from the real appliance.
            void Change(Action<VCenterApplianceInfo> change)
            {
                var appliance = Registered();
                change(appliance);
                ServiceFixture.Extensions().UpdateAppliance(ApplicationInfoService.ApplicationUID, new VCenterApplianceBindSettings { Uid = uid }, ref appliance);
            }
            // Kept as the values each notification must bring back.
            var original = Registered();

            Change(a => { a.Ip = "127.0.0.99"; a.Url = "https://127.0.0.99/"; });
            // The entry is read right after the 202 reply, and it must already hold the original
            // IP.
            Assert.Equal(HttpStatusCode.Accepted, (await SendAsync(HttpMethod.Post, "notifications/cluster/onApplianceChanged", new { })).StatusCode);
            Assert.Equal(original.Ip, Registered().Ip);

            Change(a => a.Ip = "127.0.0.98");
            // The onApplianceActive route, sent with no body, must likewise restore the IP.
            Assert.Equal(HttpStatusCode.Accepted, (await SendAsync(HttpMethod.Post, "notifications/cluster/onApplianceActive")).StatusCode);
            Assert.Equal(original.Ip, Registered().Ip);

            Change(a => a.Name = "renamed");
            // An environmentChanged request flagging applianceName must restore the registered
            // name and answer 200.
            Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Post, "environmentChanged", new { applianceName = true })).StatusCode);
            Assert.Equal(original.Name, Registered().Name);
        }

        [Fact]
        public async Task Datastores_are_created_found_and_rescanned_in_vCenter()
        {
            var admin = await ServiceFixture.VCenterUiSessionAsync(StandIns.AdminUser, StandIns.AdminPassword);
            // Uses the admin session unless another is given, then waits for the task by the id in
            // the reply and returns its final model.
            async Task<JObject> RunAsync(string route, object body, (string, string)? session = null)
            {
                var task = await JsonAsync(HttpMethod.Post, route, body, session ?? admin);
                return await ServiceFixture.WaitForTaskAsync(_service.Plugin, (string)task["id"]);
            }

            var vmfs = await RunAsync("datastores/createVmfs", new
            {
                volumeName = "ds-vmfs",
                devices = new[] { new { deviceSerial = "7A1C44D2E8B03F95", targetIqn = "iqn.2008-08.com.miverel:vsa-01.target-ds02", iscsiAddress = new[] { "127.0.0.3:3260" } } },
            });
            // A VMFS datastore on one iSCSI device completes with the volume name as its vCenter
            // name.
            Assert.Equal(("Completed", "ds-vmfs"), ((string)vmfs["state"], (string)vmfs["result"]["result"]["vCenterName"]));

            var nfs = await RunAsync("datastores/createNfs", new
            {
                volumeName = "ds-nfs", localPath = "ds-nfs", accessMode = "readWrite",
                shareInfo = new { remoteHosts = new[] { "127.0.0.5" }, remotePath = "/export/ds", version = "nfs_41" },
            });
            // The result's hostsMount must list two entries.
            Assert.Equal(2, nfs["result"]["result"]["hostsMount"].Count());

            // Lookup by device serial and target IQN finds an existing datastore by its vCenter
            // name.
            var found = await JsonAsync(HttpMethod.Post, "datastores/findDatastoreByVirtualDevice",
                new { deviceSerial = "6E2F3A0B9C4D5E61", targetIqn = "iqn.2008-08.com.miverel:vsa-01.target-ds01" }, admin);
            Assert.Equal("MiveRel-DS01", (string)found["vCenterName"]);
            // An unknown device gives 204, so SendAsync is used here; JsonAsync would throw on the
            // empty body.
            Assert.Equal(HttpStatusCode.NoContent, (await SendAsync(HttpMethod.Post, "datastores/findDatastoreByVirtualDevice",
                new { deviceSerial = "0000000000000000", targetIqn = "iqn.none" }, admin)).StatusCode);

            Assert.Equal("Completed", (string)(await RunAsync("datastores/rescan", new { rescanType = "All" }))["state"]);
            // With an unknown session id, the rescan still starts a task, which then ends Failed.
            Assert.Equal("Failed", (string)(await RunAsync("datastores/rescan", new { rescanType = "All" }, (admin.Gateway, "unknown")))["state"]);
        }

        [Fact]
        public async Task Unbind_takes_this_appliance_out_of_the_plugin()
        {
            // After unbind, pluginInfo reports notInstalled and the cluster appliance route
            // answers 404.
            Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Post, "appliance/unbind")).StatusCode);
            Assert.Equal("notInstalled", (string)(await JsonAsync(HttpMethod.Get, "pluginInfo"))["status"]);
            Assert.Equal(HttpStatusCode.NotFound, (await SendAsync(HttpMethod.Get, "cluster/appliance")).StatusCode);
        }

        [Fact]
        public async Task Start_updates_the_registered_extension_and_prepare_for_upgrade_changes_the_root_state()
        {
            // Deploying writes its version into the registered extension, and the restart must
            // replace it with the version the service registers on start.
            _service.DeployPlugin("1.0.0.1");
            Assert.Equal("1.0.0.1", ServiceFixture.Extensions().FindRegisteredPlugin(ApplicationInfoService.ApplicationUID).Version);
            _service.Restart();
            Assert.Equal("1.8.266.277", ServiceFixture.Extensions().FindRegisteredPlugin(ApplicationInfoService.ApplicationUID).Version);

            // a second service finds the ports taken: its start fails, and the process says so by its exit code
            using var second = Process.Start(new ProcessStartInfo("dotnet",
                $"{typeof(MiveRel.vCenterPlugin.Service.Program).Assembly.Location} --data-dir={Directory.CreateTempSubdirectory("vcp-second").FullName}")
            { RedirectStandardOutput = true });
            // ReadToEnd returns once the second process closes its output; only then is its exit
            // code checked.
            Assert.Contains("Failed to start", second.StandardOutput.ReadToEnd());
            second.WaitForExit();
            Assert.Equal(1, second.ExitCode);

            Assert.Equal("Running", (string)(await JsonAsync(HttpMethod.Get, ""))["appliance"]["applianceState"]);
            // The root route's appliance state moves from Running to PreparedForUpgrade once
            // prepareForUpgrade answers 200.
            Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Post, "prepareForUpgrade")).StatusCode);
            Assert.Equal("PreparedForUpgrade", (string)(await JsonAsync(HttpMethod.Get, ""))["appliance"]["applianceState"]);
        }
    }
}
