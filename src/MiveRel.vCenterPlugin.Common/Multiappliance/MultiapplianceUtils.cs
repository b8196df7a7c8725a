/*
 * Sets up a plugin appliance for multi-appliance clustering. For the local setup it builds command
 * lines for management scripts that configure the keepalived service, configure its NGINX settings
 * or generate the cluster certificate, and runs them with ExecuteBashCommand. For other appliances
 * it calls HTTPS REST endpoints through PluginRestClient. A new master generates a certificate,
 * configures keepalived as MASTER and then configures NGINX. A joining appliance fetches the
 * certificate and key pairs from the master, configures keepalived as BACKUP, stores the pairs and
 * then configures NGINX. The script helpers log a failure and throw a new exception with its
 * message, while the Try variants catch everything and report the outcome as a bool or null.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using NLog;

using LanroLia.Common;
using LanroLia.Utils;
using LanroLia.Utils.Extensions;
using LanroLia.Utils.Linux;

using MiveRel.vCenterPlugin.Common.Appliance;
using MiveRel.vCenterPlugin.Common.Multiappliance.Models;
using MiveRel.vCenterPlugin.Common.Security;
using MiveRel.vCenterPlugin.Common.Utils;


namespace MiveRel.vCenterPlugin.Common.Multiappliance
{
    public class MultiapplianceUtils
    {
        /// <summary>
        /// This one logger is shared by every method, and it is also passed to ExecuteBashCommand
        /// so that script output is logged under the same name.
        /// </summary>
        private static readonly ILogger Log = LanroLia.Common.Log.PlatformLogManager.GetDefaultLogger("Multi-appliance");

        /// <summary>
        /// The trailing space is part of the marker, so masking starts right after it.
        /// </summary>
        private const string SECURITY_TOKEN_PASS_KEEP_ALIVED = "auth_pass ";
        private const string LOG_MASK = "*****";

        /// <summary>
        /// Used by ChangeClusterServiceOptions to mask what follows the marker in the messages
        /// logged while the keepalived script runs.
        /// </summary>
        internal class LogSecurityFilter : ILogFilter
        {
            public string filterMessage(string logMessage)
            {
                int positionOfPassword = logMessage.IndexOf(SECURITY_TOKEN_PASS_KEEP_ALIVED);
                // A message that does not contain the marker is returned unchanged.
                if (positionOfPassword == -1)
                {
                    return logMessage;
                }

                try
                {
                    int endOfLine = logMessage.IndexOf(System.Environment.NewLine, positionOfPassword + SECURITY_TOKEN_PASS_KEEP_ALIVED.Length - 1);
                    if (endOfLine == -1)
                    {
                        endOfLine = logMessage.IndexOf(" ", positionOfPassword + SECURITY_TOKEN_PASS_KEEP_ALIVED.Length - 1);
                    }

                    // endOfLine ends up as the message length, so the appended tail is empty and
                    // everything after the marker is replaced by the mask.
                    endOfLine = logMessage.Length;

                    // The message is kept up to and including the marker. For example, "vrrp
                    // auth_pass abc" becomes "vrrp auth_pass *****".
                    StringBuilder secretLog = new StringBuilder(logMessage.Substring(0, positionOfPassword + SECURITY_TOKEN_PASS_KEEP_ALIVED.Length));
                    secretLog.Append(LOG_MASK);
                    secretLog.Append(logMessage.Substring(endOfLine, logMessage.Length - endOfLine));

                    return secretLog.ToString();
                }
                catch (System.Exception)
                {
                    // If any substring arithmetic throws, the original message is returned as it
                    // was.
                    return logMessage;
                }
            }

            /// <summary>
            /// Each access creates a new filter. The filter holds no state, so any instance behaves
            /// the same.
            /// </summary>
            public static LogSecurityFilter Instance
            {
                get { return new LogSecurityFilter(); }
            }
        }

        /// <summary>
        /// The file name is resolved against the executing assembly's folder in
        /// GenerateClusterCertificate.
        /// </summary>
        public static class CONFIG
        {
            public const string KEEPALIVED_CERT = "generate_plugin_certificate.conf";
        }

        /// <summary>
        /// Absolute paths of the scripts whose command lines are assembled below.
        /// </summary>
        public static class SCRIPT
        {
            public const string NGINX_KEEPALIVED = "/opt/miverel/miverel-mgmt-scripts/config_nginx_for_keepalived.py";
            public const string KEEPALIVED = "/opt/miverel/miverel-mgmt-scripts/config_keepalived.py";
            public const string NGINX_KEEPALIVED_CERT = "/opt/miverel/miverel-network-tools/generate_http_cert.py";
        }

        public static class REST
        {
            private const string ROOT_ENDPOINT = "/plugin/api/v1/";

            public const string API_CLUSTER_CERTIFICATE = "cluster/certificate";
            public const string API_CLUSTER_APPLIANCE = "cluster/appliance";
            public const string API_CLUSTER_PULSE = "cluster/tweak/pulse";


            public static string PluginClusterEndpoint(string addr) => "https://" + addr + ROOT_ENDPOINT;
        }

        private static void ValidateCommandArgument(string? value)
        {
            if (!string.IsNullOrEmpty(value) && !Regex.IsMatch(value, "^[A-Za-z0-9.:_-]+$"))
            {
                throw new System.Exception("Invalid command argument '" + value + "'");
            }
        }

        /// <summary>
        /// Any failure is logged as a warning and yields (null, null), so callers must check both
        /// items before using them.
        /// </summary>
        public static (PemCertificate cert, PemCertificate certCA) TryGetCertificateFromCluster(string clusterIp)
        {
            try
            {
                return GetCertificateFromCluster(clusterIp);
            }
            catch (System.Exception e)
            {
                Log.Warn(e.Message);
            }

            return (null, null);
        }


        /// <summary>
        /// Fetches cluster/certificate from the master over HTTPS. Certificate and Key must be
        /// non-empty, but the CA pair is passed on without checks. Every exception, including the
        /// one thrown for bad data, is rethrown as a new exception with the cluster IP in its
        /// message, and the inner exception is not kept.
        /// </summary>
        public static (PemCertificate cert, PemCertificate certCA) GetCertificateFromCluster(string clusterIp)
        {
            try
            {
                Log.Info("Loading plugin related certificates from MASTER '" + clusterIp + "'");

                ClusterSecurityData clusterData = null!;

                clusterData = PluginRestClient.Get<ClusterSecurityData>(REST.PluginClusterEndpoint(clusterIp), REST.API_CLUSTER_CERTIFICATE,
                    PluginRestClient.PluginCertificateUsageType.UseConsoleWebCertificate);

                Log.Info("Getting plugin certificate data ...");

                if (clusterData == null ||
                    string.IsNullOrEmpty(clusterData.Certificate) ||
                    string.IsNullOrEmpty(clusterData.Key)
                    )
                {
                    // The log reports which of the three checks failed, showing only OK or FAIL
                    // and never the key or certificate text.
                    Log.Error($"Invalid plugin certificate data received from MASTER '{clusterIp}' " +
                        $"[Cert:'{(clusterData != null ? "OK" : "FAIL")}'" +
                        $", Cert_DATA:'{(string.IsNullOrEmpty(clusterData?.Certificate) ? "FAIL" : "OK")}' " +
                        $", Cert_KEY:'{(string.IsNullOrEmpty(clusterData?.Key) ? "FAIL" : "OK")}']");

                    throw new System.Exception("Invalid plugin certificate data received.");
                }

                var output = (
                        new PemCertificate(clusterData.Certificate, clusterData.Key),
                        new PemCertificate(clusterData.CertificateCA, clusterData.KeyCA)
                    );

                Log.Info("Plugin certificate thumbprint: '" + output.Item1.Certificate.Thumbprint + "'");

                return output;
            }
            catch (System.Exception e)
            {
                throw new System.Exception("Failed cluster certificates request to '" + clusterIp + "' => " + e.Message);
            }
        }

        /// <summary>
        /// The joining path. UpdateClusterConfigurationFromMaster fetches the pairs, configures
        /// keepalived as BACKUP and stores the pairs, and only after that is NGINX configured. If
        /// no management interface is found, null is passed and the keepalived step falls back to
        /// "eth1".
        /// </summary>
        public static bool TryReconfigureAsNewCluster(string pluginIp)
        {
            try
            {
                UpdateClusterConfigurationFromMaster(store: new PluginCertificateStore(null!), clusterIp: pluginIp,
                    netInterface: ApplianceUtils.GetApplianceManagementInterface()?.Name);

                ChangeClusterNginxOptions(pluginIp, silentError: true);
            }
            catch (System.Exception e)
            {
                Log.Error("Failed to apply plugin settings! Error ('" + e.Message + "')");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Order matters: if certificate generation throws, keepalived and NGINX are left
        /// untouched, and the method returns false after logging.
        /// </summary>
        public static bool TryApplyAsNewClusterMaster(string pluginIp)
        {
            try
            {
                GenerateClusterCertificate(pluginIp);

                ChangeClusterServiceOptions(pluginIp, ApplianceUtils.GetApplianceManagementInterface()?.Name, isBackupMode: false);

                ChangeClusterNginxOptions(pluginIp, silentError: true);
            }
            catch (System.Exception e)
            {
                Log.Error("Failed to configure 'keepalived' service! Error ('" + e.Message + "')");
                return false;
            }

            return true;
        }

        public static void GenerateClusterCertificate(string clusterIp)
        {
            try
            {
                // An empty IP only produces a warning, and the method carries on.
                if (string.IsNullOrEmpty(clusterIp))
                {
                    Log.Warn("Invalid cluster IP specified '" + clusterIp + "'");
                }

                ValidateCommandArgument(clusterIp);

                // The defaults file is expected next to the executing assembly. An empty folder
                // path aborts the method before any command is built.
                string? execFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                if (string.IsNullOrEmpty(execFolder))
                {
                    throw new System.Exception("Invalid path to the cluster cert file! Path is 'empty'");
                }

                string keepalivedCertConfig = Path.Combine(execFolder, CONFIG.KEEPALIVED_CERT);

                var cmdNetworkConfig = new StringBuilder(SCRIPT.NGINX_KEEPALIVED_CERT) //"/opt/miverel/miverel-network-tools/generate_http_cert.py"
                        .Append(" plugin") //!!! Must be kept!
                        .Append($" -defaults_file {keepalivedCertConfig}")
                        .Append($" -ipaddress {clusterIp}");

                Log.Info("Generating cluster certificate using command: " + cmdNetworkConfig);

                cmdNetworkConfig.ToString().ExecuteBashCommand(Log);

                Log.Info("Successfully generated cluster certificate");
            }
            catch (System.Exception e)
            {
                // The new exception keeps only the message text, not the original exception.
                var errStr = "Failed to generate cluster certificate. " + e.Message;

                Log.Error(errStr);

                throw new System.Exception(errStr);
            }
        }

        /// <summary>
        /// Swallows every exception without logging its own message, because DisableClusterService
        /// has already logged the failure.
        /// </summary>
        public static bool TryDisableClusterService()
        {
            try
            {
                DisableClusterService();
                return true;
            }
            catch
            {

            }

            return false;
        }

        public static void DisableClusterService()
        {
            try
            {
                // The "-d 1" option is the form this class uses to stop keepalived.
                StringBuilder cmdNetworkConfig = new StringBuilder(SCRIPT.KEEPALIVED) //"/opt/miverel/miverel-mgmt-scripts/config_keepalived.py"
                    .Append(" -d 1");

                Log.Info($"Stopping 'keepalived'-service: {cmdNetworkConfig}");
                cmdNetworkConfig.ToString().ExecuteBashCommand(Log);

                Log.Info("Successfully stopped 'keepalived'-service");
            }
            catch (System.Exception e)
            {
                var errStr = "Failed to stop keepalived-service. " + e.Message;

                Log.Error(errStr);

                throw new System.Exception(errStr);
            }
        }

        /// <summary>
        /// router_id defaults to -1, and any value outside 0..255 is replaced by the last dotted
        /// part of the IP.
        /// </summary>
        public static void ChangeClusterServiceOptions(string clusterIp, string? netInterface = null, bool isBackupMode = true
            , int router_id = -1)
        {
            Log.Debug("Configure 'keepalived' service ...");

            try
            {
                // IPAddress.TryParse runs before the regex check, so the value must be a parseable
                // address and must also use only the allowed characters.
                if (!System.Net.IPAddress.TryParse(clusterIp, out var virtualIpAddress))
                {
                    throw new System.Exception("Invalid format of cluster IP '" + clusterIp + "'");
                }

                ValidateCommandArgument(clusterIp);
                ValidateCommandArgument(netInterface);

                if (router_id < 0 || router_id > System.Byte.MaxValue)
                {
                    router_id = int.Parse(clusterIp.Split('.')[3]);
                }

                var cmdNetworkConfig = new StringBuilder(SCRIPT.KEEPALIVED) //"/opt/miverel/miverel-mgmt-scripts/config_keepalived.py"
                               .Append(" -m 24")
                               .Append($" -i {netInterface ?? "eth1"}")
                               .Append($" -a {clusterIp}")
                               .Append($" -s {(isBackupMode ? "BACKUP" : "MASTER")}")
                               .Append($" -id {router_id}");

                Log.Info($"Changing 'keepalived'-service options using command: {cmdNetworkConfig}");

                // This is the only command here whose logged messages pass through
                // LogSecurityFilter.
                cmdNetworkConfig.ToString().ExecuteBashCommand(Log, new LogSecurityFilter());

                Log.Info("Successfully changed 'keepalived'-service options");
            }
            catch (System.Exception e)
            {
                string err = "Failed to reconfigure keepalived service for new options. " + e.Message;

                Log.Error(err);

                throw new System.Exception(err);
            }
        }

        /// <summary>
        /// silentError is only forwarded to ExecuteBashCommand. Any exception that does reach this
        /// method is still logged and rethrown.
        /// </summary>
        public static void ChangeClusterNginxOptions(string clusterIp, bool silentError = false)
        {
            try
            {
                ValidateCommandArgument(clusterIp);

                var cmdNetworkConfig = new StringBuilder(SCRIPT.NGINX_KEEPALIVED) //"/opt/miverel/miverel-mgmt-scripts/config_nginx_for_keepalived.py"
                               .Append($" -a {clusterIp}");

                Log.Info($"Changing NGINX configuration for 'keepalived' service using command: {cmdNetworkConfig}");

                cmdNetworkConfig.ToString().ExecuteBashCommand(Log, silentError);

                Log.Info("Changed NGINX configuration for 'keepalived' service");
            }
            catch (System.Exception e)
            {
                string err = "Failed to reconfigure NGINX for new cluster IP options. " + e.Message;

                Log.Error(err);

                throw new System.Exception(err);
            }
        }

        /// <summary>
        /// Returns false instead of throwing. ResetClusterServiceToDefaults relies on this so that
        /// it never throws.
        /// </summary>
        public static bool TryRemoveClusterNginxOptions()
        {
            try
            {
                RemoveClusterNginxOptions();
                return true;

            }
            catch { }

            return false;
        }

        public static void RemoveClusterNginxOptions()
        {
            try
            {
                // The "-d 1" option removes the keepalived NGINX settings that
                // ChangeClusterNginxOptions applied with "-a".
                var cmdNetworkConfig = new StringBuilder(SCRIPT.NGINX_KEEPALIVED) //"/opt/miverel/miverel-mgmt-scripts/config_nginx_for_keepalived.py"
                               .Append(" -d 1");

                Log.Info($"Removing NGINX configuration for 'keepalived'-service using command: {cmdNetworkConfig}");

                cmdNetworkConfig.ToString().ExecuteBashCommand(Log);

                Log.Info("Successfully removed NGINX configuration for 'keepalived'-service");
            }
            catch (System.Exception e)
            {
                string err = "Failed to remove from NGINX cluster IP options. " + e.Message;

                Log.Error(err);

                throw new System.Exception(err);
            }
        }

        /// <summary>
        /// The store is updated only after the certificate fetch and the keepalived change have
        /// both succeeded. Unlike the other methods, this one keeps the cause as the inner
        /// exception, while its log line omits the cause's message.
        /// </summary>
        public static void UpdateClusterConfigurationFromMaster(PluginCertificateStore store, string clusterIp, string? netInterface = null)
        {
            try
            {
                Log.Info("Starting to update 'keepalived'-service certificates and options from master");

                var (cert, certCA) = GetCertificateFromCluster(clusterIp);

                ChangeClusterServiceOptions(clusterIp, netInterface);

                store.UpdateClusterCertificate(cert, certCA);
            }
            catch (System.Exception e)
            {
                string errStr = "Failed to update cluster certificates and options";

                Log.Error(errStr);

                throw new System.Exception(errStr, e);
            }
        }

        /// <summary>
        /// Neither Try call throws, so the finally block only fixes the order. keepalived is
        /// stopped first, and the NGINX removal is attempted in every case.
        /// </summary>
        public static void ResetClusterServiceToDefaults()
        {
            try
            {
                TryDisableClusterService();
            }
            finally
            {
                TryRemoveClusterNginxOptions();
            }
        }

        /// <summary>
        /// Returns true exactly when the POST to cluster/tweak/pulse raises no exception.
        /// </summary>
        public static bool TryPulseAppliance(string clusterIp)
        {
            Log.Info("Pulse the plugin '" + clusterIp + "' availability...");
            try
            {
                PluginRestClient.Post(REST.PluginClusterEndpoint(clusterIp), REST.API_CLUSTER_PULSE,
                    PluginRestClient.PluginCertificateUsageType.UseConsoleWebCertificate);

                Log.Info("Plugin '" + clusterIp + "' is available");

                return true;
            }
            catch (System.Exception e)
            {
                Log.Error($"Failed pulse the plugin '{clusterIp}'! Error ('{e.Message}')");
            }

            return false;
        }

        /// <summary>
        /// Returns null after any failure. Otherwise it returns whatever PluginRestClient
        /// deserialized.
        /// </summary>
        public static PluginApplianceInfo? TryGetClusterApplianceInfo(string clusterIp)
        {
            Log.Info("Request appliance info from '" + clusterIp + "' ...");
            try
            {
                return PluginRestClient.Get<PluginApplianceInfo>(REST.PluginClusterEndpoint(clusterIp), REST.API_CLUSTER_APPLIANCE,
                    PluginRestClient.PluginCertificateUsageType.UseConsoleWebCertificate);
            }
            catch (System.Exception e)
            {
                Log.Error($"Failed getting information about appliance '{clusterIp}'! Error ('{e.Message}')");
            }

            return null;
        }

        public static void RemoveRemoteAppliances(IList<string> appliancesIp)
        {
            // The count is read null-safely, because this log line runs before the null check
            // below.
            Log.Info($"Unbinding '{appliancesIp?.Count ?? 0}' remote appliances ...");

            if (appliancesIp.IsNullOrEmpty())
            {
                Log.Warn("No specified appliances found for unbind");
                return;
            }

            // A single address takes the synchronous path and skips the parallel setup.
            if (appliancesIp.Count == 1)
            {
                RemoveRemoteAppliance(appliancesIp[0]);
                return;
            }

            try
            {
                // .Wait() blocks the caller until every unbind has finished.
                Parallel.ForEachAsync(appliancesIp, async (applianceIp, token) =>
                {
                    Log.Info("Unbinding remote appliance '" + applianceIp + "'");
                    try
                    {
                        await PluginRestClient.PostAsync(ApplianceUtils.REST.PluginApplianceEndpoint(applianceIp), ApplianceUtils.REST.API_UNBIND,
                            PluginRestClient.PluginCertificateUsageType.UseConsoleWebCertificate
                            , token);
                    }
                    catch (System.Exception e)
                    {
                        // Each appliance's failure is caught inside the loop, so one failing
                        // appliance does not cancel the others.
                        Log.Warn($"Failed to remove appliance '{applianceIp}'. Error ('{e.Message}') ");
                    }

                }).Wait();

                // This success line is logged even when some unbinds failed, because those
                // failures were already caught inside the loop.
                Log.Info("Remote appliances have been unbound");
            }
            catch (System.Exception e)
            {
                Log.Error("Failed unbinding remote appliances! Error ('" + e.Message + "')");
            }
        }

        /// <summary>
        /// Sends a synchronous POST to the unbind endpoint. A failure is logged and not rethrown.
        /// </summary>
        public static void RemoveRemoteAppliance(string applianceIp)
        {
            Log.Info("Removing remote appliance '" + applianceIp + "'");
            try
            {
                PluginRestClient.Post(ApplianceUtils.REST.PluginApplianceEndpoint(applianceIp), ApplianceUtils.REST.API_UNBIND,
                    PluginRestClient.PluginCertificateUsageType.UseConsoleWebCertificate);

                Log.Info("Remote appliance '" + applianceIp + "' has been unbound");
            }
            catch (System.Exception e)
            {
                Log.Error($"Failed to remove remote appliance '{applianceIp}'! Error ('{e.Message}')");
            }
        }
    }
}
