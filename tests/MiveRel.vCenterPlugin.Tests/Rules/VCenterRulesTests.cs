/*
 * Drives the vCenter session and extension helpers against the vCenter at StandIns.VCenterIp. It
 * covers credential and plugin UI session logins, privilege checks, and registering, updating and
 * unregistering the plugin extension along with its bound appliances. Each test instance connects
 * a VCenterExtensionUtils as the admin user in its constructor. Dispose unregisters the test
 * plugin id if it is still registered, so each test starts without it. Refusals are read from the
 * ErrorCode of the VCenterException the helpers throw.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using LanroLia.Common.Data.Model.Platform;
using MiveRel.vCenter.Utils;
using MiveRel.vCenter.Utils.Models;
using MiveRel.vCenter.Utils.Sessions;
using MiveRel.vCenterPlugin.Common;
using Xunit;
using static MiveRel.vCenterPlugin.Tests.StandIns;

namespace MiveRel.vCenterPlugin.Tests.Rules
{
    /// <summary>002 against the vCenter stand-in: sessions, privileges and the extension registry rules.</summary>
    public sealed class VCenterRulesTests : IDisposable
    {
        /// <summary>
        /// A fixed id, so Dispose can find and remove whatever a test left registered.
        /// </summary>
        private const string PluginId = "com.miverel.test.rules";
        /// <summary>
        /// Passed with the plugin UI session and expected back as the vCenter's About.InstanceUuid.
        /// </summary>
        private const string VCenterGuid = "4c7e5d2a-9b31-4f6e-8a0d-2e5f7c1b9a63";
        private readonly VCenterExtensionUtils _ext;

        public VCenterRulesTests()
        {
            EnsureStarted();
            _ext = VCenterExtensionUtils.ConnectToVCenter(VCenterIp, AdminUser, AdminPassword);
        }

        public void Dispose()
        {
            // Tests may end with the plugin already unregistered, and UnregisterExtension refuses
            // an unknown id, so this checks first.
            if (_ext.CheckIfPluginRegistered(PluginId))
                _ext.UnregisterExtension(PluginId);
        }

        /// <summary>
        /// Fails the test unless the action throws VCenterException, then returns that exception's
        /// error code.
        /// </summary>
        private static ErrorModel.ErrorCodeEnum Refusal(Action action) => Assert.Throws<VCenterException>(action).ErrorCode;

        /// <summary>
        /// The name and thumbprint derive from uid, and the URL uses ip on port 4443. For example,
        /// uid-a gives name VSA uid-a and thumbprint TH:uid-a. The registered plugin later reports
        /// the URL's host as the appliance Ip.
        /// </summary>
        private static VCenterApplianceBindSettings Appliance(string uid, string ip) => new()
        {
            Uid = uid, Name = "VSA " + uid, Version = "1.0", Url = $"https://{ip}:4443/", CertThumbprint = "TH:" + uid,
        };

        /// <summary>
        /// Uses the fixed id, version 1.0.0 and thumbprint PL:UG; the appliances passed decide
        /// between single and multi-appliance registration.
        /// </summary>
        private static VCenterExtensionDeploySettings Plugin(params VCenterApplianceBindSettings[] appliances) => new()
        {
            Id = PluginId, Version = "1.0.0", Company = "MiveRel", Description = "rules", Summary = "rules",
            PluginUrl = "https://127.0.0.1:8443/plugin.json", CertThumbprint = "PL:UG", Appliances = appliances,
        };

        [Theory]
        [InlineData(AdminUser, AdminPassword, true)]
        [InlineData(ReadOnlyUser, ReadOnlyPassword, false)]
        public void Credentials_log_in_and_setup_privileges_are_checked(string user, string password, bool privileged)
        {
            var session = VCenterApiSession.ConnectByCreds(VCenterIp, user, password);

            Assert.Equal((user, VCenterIp), (session.UserName, session.VCenterHost));
            // SETUP_PRIVILEGES is checked without an entity and REGULAR_PRIVILEGES on the root
            // folder; the read-only user must lack both.
            Assert.Equal(privileged, session.HasPrivilegesOn(VCenterPrivilegeSets.SETUP_PRIVILEGES));
            Assert.Equal(privileged, session.HasPrivilegesOn(VCenterPrivilegeSets.REGULAR_PRIVILEGES, session.Api.ServiceContent.RootFolder));
            // A wrong password is refused with NOT_AUTHORIZED rather than any other code.
            Assert.Equal(ErrorModel.ErrorCodeEnum.NOT_AUTHORIZED, Refusal(() => VCenterApiSession.ConnectByCreds(VCenterIp, user, password + "x")));
            session.Disconnect();
        }

        [Fact]
        public void Plugin_ui_session_of_a_rest_session_is_cloned_and_a_bogus_one_refused()
        {
            // The REST session supplies a live session id, which the plugin UI session then
            // reuses.
            var rest = VCenterRestSession.ConnectByCreds(new VCenterCredentials { Ip = VCenterIp, Login = AdminUser, Password = AdminPassword });
            const string gateway = "https://127.0.0.2/api/ui";

            var session = VCenterApiSession.ConnectByPluginUiSession(VCenterIp, new VCenterPluginUiSession(rest.SessionId, VCenterGuid, gateway));

            // The cloned API session belongs to the REST session's user.
            Assert.Equal(AdminUser, session.UserName);
            Assert.Equal(VCenterGuid, session.Api.ServiceContent.About.InstanceUuid);
            // An unknown session id and wrong REST credentials both map to NOT_AUTHORIZED.
            Assert.Equal(ErrorModel.ErrorCodeEnum.NOT_AUTHORIZED,
                Refusal(() => VCenterApiSession.ConnectByPluginUiSession(VCenterIp, new VCenterPluginUiSession("bogus", VCenterGuid, gateway))));
            Assert.Equal(ErrorModel.ErrorCodeEnum.NOT_AUTHORIZED, Refusal(() => VCenterRestSession.ConnectByCreds(
                new VCenterCredentials { Ip = VCenterIp, Login = AdminUser, Password = "wrong" })));

            using var tcp = new TcpClient(VCenterIp, 443);
            // The validation callback accepts any certificate, so its thumbprint can be read
            // directly from the TLS handshake on port 443.
            using var tls = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
            tls.AuthenticateAsClient(VCenterIp);
            // The REST session must report that same thumbprint, in colon form.
            Assert.Equal(VCenterUtils.FormatThumbprint(new X509Certificate2(tls.RemoteCertificate!).Thumbprint), rest.GetVCenterCertificateThumbprint());
            session.Disconnect();
        }

        [Fact]
        public void Appliances_are_bound_updated_and_unbound_by_their_identity()
        {
            _ext.RegisterExtension(Plugin(Appliance("uid-a", "127.0.0.3")));
            // A second registration of the same id is refused as OBJECT_ALREADY_EXIST, even when
            // it carries no appliances.
            Assert.Equal(ErrorModel.ErrorCodeEnum.OBJECT_ALREADY_EXIST, Refusal(() => _ext.RegisterExtension(Plugin())));

            _ext.BindAppliance(PluginId, Appliance("uid-b", "127.0.0.4"));
            // A second bind with the same uid but another address is refused, so uid is the
            // identity a bind checks.
            Assert.Equal(ErrorModel.ErrorCodeEnum.OBJECT_ALREADY_EXIST, Refusal(() => _ext.BindAppliance(PluginId, Appliance("uid-b", "127.0.0.5"))));
            var plugin = _ext.FindRegisteredPlugin(PluginId);
            // With two appliances bound the plugin is in multi-appliance mode. PluginIp is the
            // host of the plugin URL and Thumbprint the deploy setting.
            Assert.Equal((true, true, "127.0.0.1", "PL:UG"), (plugin.IsMultiApplianceSupport, plugin.IsMultiApplianceMode, plugin.PluginIp, plugin.Thumbprint));
            // Appliances come back in bind order, each Ip taken from the host of its bind URL.
            Assert.Equal(new[] { "uid-a|VSA uid-a|1.0|127.0.0.3|TH:uid-a", "uid-b|VSA uid-b|1.0|127.0.0.4|TH:uid-b" },
                plugin.Appliances.Select(a => $"{a.Uid}|{a.Name}|{a.Version}|{a.Ip}|{a.CertThumbprint}"));

            var update = new VCenterApplianceInfo { Name = "VSA B2", Version = "2.0", CertThumbprint = "TH:new" };
            // Matched by Uid, uid-b takes the new name, version and thumbprint.
            Assert.True(_ext.UpdateAppliance(PluginId, new VCenterApplianceBindSettings { Uid = "uid-b" }, ref update));
            // A thumbprint differing only in case from the stored TH:new makes UpdateAppliance
            // return false, whereas the unknown uid below throws OBJECT_NOT_FOUND.
            Assert.False(_ext.UpdateAppliance(PluginId, new VCenterApplianceBindSettings { CertThumbprint = "th:NEW" }, ref update));
            var moved = new VCenterApplianceInfo { Ip = "127.0.0.6" };
            // Matched by its bind URL, uid-a is moved to a new IP.
            Assert.True(_ext.UpdateAppliance(PluginId, new VCenterApplianceBindSettings { Url = "https://127.0.0.3:4443/" }, ref moved));
            Assert.Equal(ErrorModel.ErrorCodeEnum.OBJECT_NOT_FOUND,
                Refusal(() => _ext.UpdateAppliance(PluginId, new VCenterApplianceBindSettings { Uid = "uid-x" }, ref update)));
            // Only the updated fields changed: uid-a has its new IP, and uid-b has its new name,
            // version and thumbprint.
            Assert.Equal(new[] { "uid-a|VSA uid-a|1.0|127.0.0.6|TH:uid-a", "uid-b|VSA B2|2.0|127.0.0.4|TH:new" },
                _ext.FindRegisteredPlugin(PluginId).Appliances.Select(a => $"{a.Uid}|{a.Name}|{a.Version}|{a.Ip}|{a.CertThumbprint}"));

            _ext.UnbindAppliance(PluginId, new VCenterApplianceBindSettings { Uid = "uid-b" });
            // Unbinding uid-b again is refused as OBJECT_NOT_FOUND, and uid-a remains the single
            // appliance.
            Assert.Equal(ErrorModel.ErrorCodeEnum.OBJECT_NOT_FOUND, Refusal(() => _ext.UnbindAppliance(PluginId, new VCenterApplianceBindSettings { Uid = "uid-b" })));
            Assert.Equal("uid-a", Assert.Single(_ext.GetRegisteredAppliances(PluginId)).Uid);

            _ext.UnregisterExtension(PluginId);
            // Once unregistered, FindExtension gives null, and both unregistering and binding
            // against the id are refused as OBJECT_NOT_FOUND.
            Assert.Null(_ext.FindExtension(PluginId));
            Assert.Equal(ErrorModel.ErrorCodeEnum.OBJECT_NOT_FOUND, Refusal(() => _ext.UnregisterExtension(PluginId)));
            Assert.Equal(ErrorModel.ErrorCodeEnum.OBJECT_NOT_FOUND, Refusal(() => _ext.BindAppliance(PluginId, Appliance("uid-c", "127.0.0.7"))));
        }

        [Fact]
        public void Appliance_with_the_plugin_thumbprint_is_found_and_unbound_while_the_manifest_server_stays()
        {
            var appliance = Appliance("uid-a", "127.0.0.3");
            appliance.CertThumbprint = "PL:UG"; // a single appliance plugin is registered with the appliance's certificate
            _ext.RegisterExtension(Plugin(appliance));

            var update = new VCenterApplianceInfo { Name = "VSA A2" };
            // Matching by the plugin thumbprint finds this appliance, and the rename shows through
            // GetRegisteredAppliances.
            Assert.True(_ext.UpdateAppliance(PluginId, new VCenterApplianceBindSettings { CertThumbprint = "PL:UG" }, ref update));
            Assert.Equal("VSA A2", Assert.Single(_ext.GetRegisteredAppliances(PluginId)).Name);

            _ext.UnbindAppliances(PluginId, new[] { new VCenterApplianceBindSettings { CertThumbprint = "PL:UG" } });
            // Unbinding the only appliance leaves GetRegisteredAppliances null rather than empty.
            Assert.Null(_ext.GetRegisteredAppliances(PluginId));
            // The extension keeps a single server entry, of MANIFEST_SERVER_TYPE and carrying the
            // plugin thumbprint.
            var manifest = Assert.Single(_ext.FindExtension(PluginId).Extension.Server);
            Assert.Equal((VCenterExtensionUtils.MANIFEST_SERVER_TYPE, "PL:UG"), (manifest.Type, manifest.ServerThumbprint));
        }

        [Fact]
        public void Plugin_without_appliances_is_single_appliance_and_updates_follow_the_rules()
        {
            _ext.RegisterExtension(Plugin());
            var plugin = _ext.FindRegisteredPlugin(PluginId);
            // Registered with no appliances, the plugin is not in multi-appliance mode. It reports
            // one appliance built from the plugin URL host, the plugin thumbprint and the
            // extension version.
            Assert.False(plugin.IsMultiApplianceMode);
            Assert.Equal(("127.0.0.1", "PL:UG", "1.0.0"), (Assert.Single(plugin.Appliances).Ip, plugin.Appliances[0].CertThumbprint, plugin.Appliances[0].Version));

            var moved = new VCenterApplianceInfo { Ip = "127.0.0.8" };
            // In single-appliance mode any uid matches the lone appliance. Moving its IP fills
            // moved.Url with https, that host and a root path.
            Assert.True(_ext.UpdateAppliance(PluginId, new VCenterApplianceBindSettings { Uid = "any" }, ref moved));
            Assert.Equal("https://127.0.0.8/", moved.Url);
            Assert.Equal("127.0.0.8", Assert.Single(_ext.FindRegisteredPlugin(PluginId).Appliances).Ip);

            var settings = new VCenterExtensionDeploySettings { Id = PluginId, PluginUrl = "http://127.0.0.1:8443/plugin.json" };
            // A plugin URL using plain http is refused as INVALID_PARAMETER.
            Assert.Equal(ErrorModel.ErrorCodeEnum.INVALID_PARAMETER, Refusal(() => _ext.UpdateExtension(settings)));
            // A lower version raises no error, but the extension stays at 1.0.0.
            _ext.UpdateExtension(new VCenterExtensionDeploySettings { Id = PluginId, Version = "0.9.0" });
            Assert.Equal("1.0.0", _ext.FindExtension(PluginId).Extension.Version);
            // A higher version updates the extension and client versions, the server and client
            // URLs and the server thumbprint together.
            _ext.UpdateExtension(new VCenterExtensionDeploySettings
            {
                Id = PluginId, Version = "1.1.0", PluginUrl = "https://127.0.0.9:8443/plugin.json", CertThumbprint = "NE:W",
            });
            var updated = _ext.FindExtension(PluginId).Extension;
            Assert.Equal(("1.1.0", "1.1.0", "https://127.0.0.9:8443/plugin.json", "https://127.0.0.9:8443/plugin.json", "NE:W"),
                (updated.Version, updated.Client[0].Version, updated.Server[0].Url, updated.Client[0].Url, updated.Server[0].ServerThumbprint));
            // Updating an id that was never registered is refused as OBJECT_NOT_FOUND.
            Assert.Equal(ErrorModel.ErrorCodeEnum.OBJECT_NOT_FOUND,
                Refusal(() => _ext.UpdateExtension(new VCenterExtensionDeploySettings { Id = "com.miverel.test.none", Version = "2.0" })));
        }
    }
}
