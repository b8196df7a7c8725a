/*
 * Talks to the appliance services over REST, on this machine or on a given appliance IP, to read
 * license and environment data, post console events and revoke sessions. It also reads host
 * identity from local files, from a bash script and from the network adapters. Each REST read runs
 * inside a retry loop that logs failures instead of throwing, and returns null when every attempt
 * fails. The environment lookup also rewrites the plugin setup endpoint into an absolute https URL
 * on the management IP. That IP comes from a script whose JSON output is flattened into a
 * dictionary, and the appliance name is cached in a static field guarded by a lock.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using LanroLia.Common;
using LanroLia.Common.Log;
using LanroLia.Utils.Extensions;
using LanroLia.Utils.Linux;
using MiveRel.vCenter.Utils;
using MiveRel.vCenterPlugin.Common.Appliance.Models;
using MiveRel.vCenterPlugin.Common.Appliance.Models.Requests;
using MiveRel.vCenterPlugin.Common.Security;
using Exception = System.Exception;

namespace MiveRel.vCenterPlugin.Common.Appliance
{
    public static class ApplianceUtils
    {
        /// <summary>
        /// Logger the methods below use to report the failures they otherwise swallow.
        /// </summary>
        private static readonly NLog.ILogger Log = PlatformLogManager.GetDefaultLogger("ApplianceService");

        /// <summary>
        /// Cached hostname. Null or empty means not loaded, so GetApplianceName reads the file
        /// again.
        /// </summary>
        private static string? ApplianceName_Cached = null;
        /// <summary>
        /// Lock object that serialises the first load of the cached name.
        /// </summary>
        private static object _sync_obj = new object();

        /// <summary>
        /// Asks the local license manager for license info, retrying up to askApplianceAtmpt times
        /// and stopping at the first non-null parse. It sleeps only between attempts, never after
        /// the last, so the defaults 3 and 5000 ms cost at most 3 requests and 2 pauses (about 10
        /// s). A count of 0 or less still makes one request. Returns null when every attempt fails.
        /// </summary>
        private static LicenseServiceInfo? GetApplianceLicenseRepeatedly(int askApplianceAtmpt = 3, int waitForMs = 5000)
        {
            LicenseServiceInfo? license = null;

            string licenseEndpoint = REST.LocalLicenseManagerEndpoint();

            Log.Info($"Getting license information from endpoint '{licenseEndpoint}' ...");
            do
            {
                try
                {
                    var options = new RestClientOptions(licenseEndpoint);
                    RestClient client = new RestClient(options);
                    var request = new RestRequest(REST.License.API_GET);
                    // Execute does not throw on HTTP or transport errors; the outcome is read from
                    // IsSuccessful below.
                    var response = client.Execute(request);

                    try
                    {
                        if (!response.IsSuccessful)
                            throw new Exception($"Failed to get appliance license information. Error ('{response.ErrorMessage}')");

                        if (string.IsNullOrEmpty(response.Content))
                            throw new Exception($"Empty response for '{request.Resource}' request!");

                        //parse & get token if success
                        try
                        {
                            // A body of "null" deserialises to null, which leaves license null and
                            // lets the loop retry.
                            license = JsonConvert.DeserializeObject<LicenseServiceInfo>(response.Content);
                        }
                        catch (Exception e)
                        {
                            // Rethrown as the Newtonsoft JsonException, so the catch below logs
                            // parse failures at error level while HTTP and empty-body failures
                            // fall to the warning catch.
                            throw new JsonException($"Failed to parse license info. Error('{e.Message}')");
                        }

                    }
                    catch (Newtonsoft.Json.JsonException e)
                    {
                        Log.Error(e.Message);
                    }
                    catch (Exception e)
                    {
                        Log.Warn(e.Message);
                    }
                }
                catch (Exception e)
                {
                    // Catches failures while building the client or sending the request, so one
                    // bad attempt never ends the loop.
                    Log.Error($"MiveRel Appliance license info request failed. Error ('{e?.Message ?? "Unknown error"}')");
                }

                //repeat next request after some small time
                if (license == null && askApplianceAtmpt > 1)
                    Thread.Sleep(waitForMs);
            }
            while (--askApplianceAtmpt > 0 && license == null);

            if (license != null)
                Log.Info($"Appliance license information received: [license type: {license.LicenseType}, product name: {license.ProductName}]");
            else
                Log.Warn($"No license information received from endpoint '{licenseEndpoint}'");

            return license;
        }

        /// <summary>
        /// Same retry pattern as the license lookup, with 6 attempts by default (up to 5 pauses,
        /// about 25 s). With no applianceIp it queries the local console over http; with an IP it
        /// queries https on that address. On success it also replaces VCenterPluginSetupEndpoint
        /// with an absolute URL built from the management interface IP.
        /// </summary>
        private static EnvironmentInfo? GetApplianceEnvironmentInfoRepeatedly(string? applianceIp = null, int askApplianceAtmpt = 6, int waitForMs= 5000)
        {
            EnvironmentInfo? env = null;

            // An empty applianceIp yields a null endpoint here and triggers the early return
            // below; a null applianceIp selects the local endpoint.
            string? appEndpoint = applianceIp == null 
                                    ? REST.LocalApplianceEndpoint() 
                                    : GetExternalApplianceEndpoint(applianceIp);

            if (appEndpoint == null)
            {
                Log.Warn("Failed getting appliance environment! Error ('No management interface detected')");
                return null;
            }

            Log.Info($"Getting appliance information from endpoint '{appEndpoint}' ...");
            do
            {
                try
                {
                    // The remote certificate is accepted only when TLS reports no policy errors,
                    // so any chain or name error fails that attempt.
                    var options = new RestClientOptions(appEndpoint)
                    {
                        RemoteCertificateValidationCallback = delegate (object sender, X509Certificate? certificate,
                            X509Chain? chain, SslPolicyErrors sslPolicyErrors)
                        {
                            return sslPolicyErrors == SslPolicyErrors.None;
                        }
                    };
                    RestClient client = new RestClient(options);
                    // API_ENVIRONMENT is a relative path appended to whichever endpoint was chosen
                    // above.
                    var request = new RestRequest(REST.Console.API_ENVIRONMENT);
                    var response = client.Execute(request);

                    try
                    {
                        if (!response.IsSuccessful)
                            throw new Exception($"Failed getting appliance information. Error ('{response.ErrorMessage}')");

                        if (string.IsNullOrEmpty(response.Content))
                            throw new Exception($"Empty response for '{request.Resource}' request!");

                        //parse & get token if success
                        try
                        {
                            env = JsonConvert.DeserializeObject<EnvironmentInfo>(response.Content);
                        }
                        catch (Exception e)
                        {
                            throw new JsonException($"Failed to parse appliance info. Error('{e.Message}')");
                        }

                    }
                    catch (Newtonsoft.Json.JsonException e)
                    {
                        Log.Error(e.Message);
                    }
                    catch (Exception e)
                    {
                        Log.Warn(e.Message);
                    }
                }
                catch (Exception e)
                {
                    Log.Error($"MiveRel Appliance environment info request failed. Error ('{e?.Message ?? "Unknown error"}')");
                }

                //repeat next request after some small time
                if (env == null && askApplianceAtmpt > 1)
                    Thread.Sleep(waitForMs);
            }
            while (--askApplianceAtmpt > 0 && env == null);

            if (env != null)
            {
                Log.Info($"Appliance information received: [ver:{env.Version}, state:{env.State}]");
                try
                {
                    // Runs the management interface script on this machine even when a remote
                    // applianceIp was queried.
                    string? mgmtIp = GetApplianceManagementInterface()?.Ip?.ToString();

                    if (!string.IsNullOrEmpty(mgmtIp) &&!string.IsNullOrEmpty(env.VCenterPluginSetupEndpoint))
                        env.VCenterPluginSetupEndpoint = GetExternalSetupEndpoint(mgmtIp, env.VCenterPluginSetupEndpoint);
                    else if (!string.IsNullOrEmpty(mgmtIp))
                        Log.Warn($"No plugin setup endpoint is configured on the appliance!");
                    else
                        Log.Warn($"No management interface is configured on the appliance!");
                }
                catch (Exception e)
                {
                    // A failure here is only logged; env is still returned with the endpoint as
                    // the appliance sent it.
                    Log.Warn($"Failed getting network adapter of management interface, default adapter 'eth0'." +
                             $"Error ('{e?.Message}'");
                }
            }
            else
                Log.Warn($"No appliance information received from endpoint '{appEndpoint}'");

            return env;
        }

        /// <summary>
        /// Posts an Info event from the vCenter plugin source to the local console and returns true
        /// only when the parsed reply has status Success. The loop retries only while no reply
        /// could be parsed; a parsed reply with any other status ends it at once and returns false.
        /// It pauses after every failed attempt, including the last, so the defaults (3, 1000 ms)
        /// can spend about 3 s sleeping.
        /// </summary>
        public static bool WriteApplianceEvent(string msg
                                               , EntityType enType = EntityType.vCenterPlugin, string enName = ""
                                               , int askApplianceAttempt = 3, int waitForMs = 1000)
        {
            var eventParams = new EventCreateParams()
            {
                Severity = SeverityType.Info,
                Source = SourceType.VCenterPlugin,
                Entity = enType,
                EntityName = enName,
                Description = msg
            };

            ShortOperationResult? result = null;
            do
            {
                try
                {
                    // The endpoint and client are rebuilt on each attempt.
                    string appEndpoint = REST.LocalApplianceEndpoint();
                    var options = new RestClientOptions(appEndpoint);
                    RestClient client = new RestClient(options);
                    var request = new RestRequest(REST.Console.API_ADD_EVENT, Method.Post);
                    request.AddJson(eventParams);
                    var response = client.Execute(request);

                    try
                    {
                        if (!response.IsSuccessful)
                            throw new Exception($"Failed to write event to appliance console. Error ('{response.ErrorMessage}')");

                        if (string.IsNullOrEmpty(response.Content))
                            throw new Exception($"Empty response for '{request.Resource}' request!");

                        //parse & get token if success
                        try
                        {
                            result = JsonConvert.DeserializeObject<ShortOperationResult>(response.Content);
                        }
                        catch (Exception e)
                        {
                            // Rethrown as a plain Exception, so parse and HTTP failures share the
                            // single error-level catch below.
                            throw new Exception($"Failed to parse appliance response. Error('{e.Message}')");
                        }

                    }
                    catch (Exception e)
                    {
                        Log.Error(e.Message);
                    }
                }
                catch (Exception e)
                {
                    Log.Error($"Failed request for putting new event to appliance console. Error ('{e?.Message ?? "Unknown error"}')");
                }

                if (result == null)
                    Thread.Sleep(waitForMs);
            }
            while (--askApplianceAttempt > 0 && result == null);

            // A null result, after all attempts failed, compares unequal to Success and yields
            // false.
            return result?.Status == OperationStatus.Success;
        }

        /// <summary>
        /// Default retry settings: 3 attempts, 5 s apart.
        /// </summary>
        public static LicenseServiceInfo? GetApplianceLicense()
        {
            return GetApplianceLicenseRepeatedly();
        }


        /// <summary>
        /// Maps a license flag to its boolean in license.Flags. A null license, null Flags or any
        /// flag without a case returns false, so callers can pass the result of GetApplianceLicense
        /// directly.
        /// </summary>
        public static bool ApplianceAllowed(ApplianceLicenseFlag flag, LicenseServiceInfo? license)
        {
            if (license == null || license?.Flags == null)
                return false;

            return flag switch
            {
                ApplianceLicenseFlag.BackupRepoAllowed => license!.Flags.BackupRepoAllowed,
                ApplianceLicenseFlag.SwVsanAllowed => license!.Flags.SwVsanfAllowed,
                ApplianceLicenseFlag.VcenterPluginAllowed => license!.Flags.VcenterPluginAllowed,
                ApplianceLicenseFlag.SpdkNvmfAllowed => license!.Flags.SpdkNvmfAllowed,
                ApplianceLicenseFlag.FileServicesAllowed => license!.Flags.FileServicesAllowed,
                _ => false
            };
        }

        /// <summary>
        /// Single attempt with no pause, for probing a remote appliance by IP over https; returns
        /// null on any failure.
        /// </summary>
        public static EnvironmentInfo? TryGetApplianceEnvironment(string applianceIp)
        {
            return GetApplianceEnvironmentInfoRepeatedly(applianceIp, 1);
        }

        /// <summary>
        /// Queries the local console with up to 6 attempts, so a service that is down can block the
        /// caller for about 25 s.
        /// </summary>
        public static EnvironmentInfo? GetApplianceEnvironment()
        {
            return GetApplianceEnvironmentInfoRepeatedly();
        }

        /// <summary>
        /// A supplied environment is checked without any request; otherwise a local lookup runs.
        /// Only state Ok counts as configured, and null or any other state yields false.
        /// </summary>
        public static bool IsApplianceConfigured(EnvironmentInfo? appliance = null)
        {
            var env = appliance ?? GetApplianceEnvironmentInfoRepeatedly();

            if (env == null)
                return false;

            return env.State == ServiceState.Ok;
        }

        /// <summary>
        /// Null when the local console cannot be reached after all retries.
        /// </summary>
        public static string? GetApplianceServiceVersion()
        {
            var env = GetApplianceEnvironmentInfoRepeatedly();
            return env?.Version;
        }

        /// <summary>
        /// managementIp only gates the call: null or empty returns null without a request. The
        /// returned URL is the one the environment lookup already rewrote, and its host comes from
        /// the management interface script, not from this argument.
        /// </summary>
        public static string? GetExternalSetupEndpoint(string? managementIp)
        {
            if (string.IsNullOrEmpty(managementIp))
                return null;

            var env = GetApplianceEnvironmentInfoRepeatedly();
            return env?.VCenterPluginSetupEndpoint;
        }

        public static string GetExternalSetupEndpoint(string managementIp, string localEndpoint)
        {
            return UriHelper.BuildAbsolute("https", new HostString(managementIp), localEndpoint);
        }

        /// <summary>
        /// Clears the cache so the next GetApplianceName call reads the hostname file again.
        /// </summary>
        public static void RevokeApplianceName()
        {
            ApplianceName_Cached = null;
        }
        /// <summary>
        /// Returns the hostname from /etc/hostname, cached after the first read. The field is
        /// checked again inside the lock so that concurrent first callers read the file only once.
        /// A missing file returns "" without caching, and an empty name is read again on every
        /// call.
        /// </summary>
        public static string GetApplianceName()
        {
            string? name = ApplianceName_Cached;

            if(string.IsNullOrEmpty(name))
            {
                lock (_sync_obj)
                {
                    name = ApplianceName_Cached;
                    if (!string.IsNullOrEmpty(name))
                        return name;

                    if (!File.Exists("/etc/hostname"))
                        return "";

                    // Strips real line endings and also literal backslash-n sequences, so
                    // "node1\n" becomes "node1".
                    name = File.ReadAllText("/etc/hostname").ReplaceLineEndings(string.Empty).Replace("\\n", string.Empty);
                    ApplianceName_Cached = name;
                }
            }

            return name;
        }


        /// <summary>
        /// Loads the plugin HTTPS certificate and returns its thumbprint as
        /// VCenterUtils.FormatThumbprint formats it. Any failure, including no certificate, is
        /// logged and returns null.
        /// </summary>
        public static string? GetApplianceWebConsoleCertificateThumbprint()
        {
            Log.Info("Acquiring console web certificate thumbprint");
            try
            {
                PemCertificate pemCert = new PluginCertificateStore().GetHttpsCertificate() ?? throw new Exception("Failed to load certificate from system");
                try
                {
                    var result = pemCert.Certificate.Thumbprint;

                    Log.Info("Successfully acquired console web certificate thumbprint: " + result);
                    return VCenterUtils.FormatThumbprint(result);
                }
                catch
                {
                    // Replaces the original error, so only this message reaches the log below.
                    throw new Exception("Failed to restore certificate from loaded data");
                }
            }
            catch (Exception e)
            {
                Log.Error("Failed to acquire console web certificate thumbprint. Error: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Reads the machine UUID file first and returns its content as read, without trimming. If
        /// the file is missing, unreadable or empty, it falls back to NodeId from the local
        /// console, which may take up to 6 attempts.
        /// </summary>
        public static string? GetApplianceUid()
        {
            string? uid = null;
            try
            {
                const string uuidPath = "/etc/miverel/machine.uuid";
                if (File.Exists(uuidPath))
                    uid = File.ReadAllText(uuidPath);
            }
            catch(Exception e)
            {
                Log.Warn($"Failed to read appliance UID from file directly. Error ('{e.Message ?? "unknown"}')");
            }

            return string.IsNullOrEmpty(uid) 
                ? (GetApplianceEnvironment()?.NodeId) //try to get from appliance over network
                : uid;
        }



        /// <summary>
        /// Gets management IP and interface adapter from script
        /// </summary>
        public static ApplianceNetworkInterface? GetApplianceManagementInterface()
        {
            // Stays null until the script yields a valid IPv4 address; the fallback after the
            // catch depends on that.
            ApplianceNetworkInterface? adapterConfigFromScript = null;

            Log.Info("++ Getting the management interface configuration");
            try
            {
                // The script must print JSON with Completed status. Its result is flattened so
                // that keys like "ipv4" and "interface" can be looked up directly.
                if(!TryGetScriptOutputAsFlatProperties(ApplianceScripts.GetManagementInterfaceConfiguration, out var scriptProperties) || scriptProperties == null)
                {
                    Log.Warn("No valid configuration of management interface found.");
                    return null;
                }

                //ip
                if (!scriptProperties.TryGetValue("ipv4", out var outIp))
                {
                    Log.Warn("No configured IP of management interface found.");
                    return null;
                }

                if(!IPAddress.TryParse(outIp?.ToString(), out IPAddress? ip))
                {
                    Log.Warn($"Invalid IP '{outIp?.ToString() ?? "empty"}' of management interface.");
                    return null;
                }

                // The adapter name is optional. Without it the object is still built, and the
                // lookup below fills in the name.
                scriptProperties.TryGetValue("interface", out var outAdapter);

                adapterConfigFromScript = new ApplianceNetworkInterface
                {
                    Ip = ip,
                    Name = outAdapter?.ToString() ?? "",
                    Type = ApplianceNetworkInterfaceType.Management
                };

                // The script supplied both IP and name, so no adapter lookup is needed.
                if (!string.IsNullOrEmpty(adapterConfigFromScript?.Name))
                {
                    Log.Info($"-- Management interface configuration is " +
                        $"[adapter_name:'{adapterConfigFromScript.Name ?? "unknown"}', IP:'{adapterConfigFromScript.Ip}']");
                    return adapterConfigFromScript;
                }
            }
            catch(Exception e)
            {
                Log.Warn($"Failed getting configuration of management interface using the script " +
                    $"'{ApplianceScripts.GetManagementInterfaceConfiguration}'. Error ('{e.Message}')");
                Log.Debug(e.StackTrace ?? "");
            }

            //fallback variant
            if (adapterConfigFromScript?.Ip == null)
            {
                Log.Warn("No valid configuration of management interface found.");
                return null;
            }

            if(string.IsNullOrEmpty(adapterConfigFromScript.Name))
            {
                Log.Warn($"No adapter name received! Try to lookup adapter with IP '{adapterConfigFromScript.Ip}'");
                // Looks for a running local adapter that holds the IP; the name stays "" if none
                // matches.
                adapterConfigFromScript.Name = GetInterfaceAdapter(adapterConfigFromScript.Ip?.ToString())?.Name ?? "";
            }

            Log.Info($"-- Management interface configuration is " +
                $"[adapter_name:'{adapterConfigFromScript.Name ?? "unknown"}', IP:'{adapterConfigFromScript.Ip}']");
            return adapterConfigFromScript;
        }

        /// <summary>
        /// Returns the first running, IPv4-capable adapter with a unicast address whose text equals
        /// ip exactly. A null ip or no match returns null.
        /// </summary>
        public static NetworkInterface? GetInterfaceAdapter(string? ip)
        {
            if (ip == null)
                return null;

            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(ni => ni.OperationalStatus == OperationalStatus.Up && ni.Supports(NetworkInterfaceComponent.IPv4))
                .FirstOrDefault(ni =>
                    ni.GetIPProperties().UnicastAddresses?.FirstOrDefault(ad => ad.Address.ToString() == ip) != null);
        }

        public static string? GetExternalApplianceEndpoint(string? applianceIp = null)
        {
            string? mgmtIp = applianceIp ?? GetApplianceManagementInterface()?.Ip?.ToString();

            if (!string.IsNullOrEmpty(mgmtIp))
            {
                return UriHelper.BuildAbsolute("https", new HostString(mgmtIp));
            }

            return null;
        }

        /// <summary>
        /// Asks the local console to revoke all vCenter SSO sessions, blocking on the async POST.
        /// Returns the HTTP success flag; any exception, including one wrapped by Result, is logged
        /// and returns false.
        /// </summary>
        public static bool RevokeVCenterSessions()
        {
            Log.Info("Revoke vCenter sessions");
            try
            {
                var options = new RestClientOptions(REST.LocalApplianceEndpoint());
                RestClient client = new RestClient(options);
                var request = new RestRequest(REST.Console.API_REVOKE_ALL_SSO, Method.Post);
                var response = client.ExecutePostAsync(request).Result;

                Log.Info($"Revoke vCenter sessions finished. " +
                    $"Status ('{(response.IsSuccessful ? "OK" : response.StatusCode)}')");
                return response.IsSuccessful;
            }
            catch (Exception e)
            {
                Log.Error($"Failed to revoke vCenter sessions! Error ('{e.Message}')");
            }

            return false;
        }

        private static bool TryGetScriptOutputAsFlatProperties(string command, out Dictionary<string, object>? retVal)
        {
            retVal = null;

            Log.Debug($"Executing command bash '{command}'");
            var outVal = BashHelper.ExecuteBashCommandWithRedirectOutput(command);
            Log.Debug($"Command '{command}' result: {outVal}");

            if (string.IsNullOrEmpty(outVal))
            {
                Log.Warn($"Empty response from command '{command}'!");
                return false;
            }

            var scriptResult = JsonConvert.DeserializeObject<ScriptOutputResult>(outVal);

            if (scriptResult == null || scriptResult.Status != ScriptExecutionStatus.Completed)
                return false;

            var resultItems = scriptResult.Result; 

            if (resultItems == null)
                return false;

            var retProperties = new Dictionary<string, object>();
            foreach (var item in resultItems)
            {
                foreach (var child in item.Children())
                {
                    if (child is JProperty pr)
                    {
                        var key = pr.Name;
                        // Values are stored as plain objects, so callers convert them with
                        // ToString before parsing.
                        var val = pr.Value.ToObject<object>();

                        retProperties.TryAdd(key, val);
                    }
                }
            }

            retVal = retProperties;
            return true;
        }

        /// <summary>
        /// Endpoint addresses and relative API paths. Console paths are sent to the appliance
        /// endpoint and License paths to the license manager endpoint.
        /// </summary>
        public static class REST
        {
            private const string ROOT_ENDPOINT = "/vcenter/plugin/api/v1/";
            public const string API_UNBIND = $"appliance/unbind";

            public static string PluginApplianceEndpoint(string addr) => $"https://{addr}{ROOT_ENDPOINT}";
            public static string LocalApplianceEndpoint() => $"http://localhost:8100";// no https, because it tied to ip binded
            public static string LocalLicenseManagerEndpoint() => $"http://localhost:8200";
            

            /// <summary>
            /// HTTP header names.
            /// </summary>
            public static class Attributes
            {
                public const string SSL_CERT = "X-SSL-Cert-Fingerprint";
                public const string FORWARDED_FOR = "X-Forwarded-For";
            }

            public static class Console
            {
                public const string API_ENVIRONMENT = $"api/v1";
                public const string API_ADD_EVENT = $"api/v1/events/add";
                public const string API_REVOKE_ALL_SSO = $"api/v2/account/revokeSso";
                public const string API_WHO_AM_I = $"api/v2/account/whoami";
                public const string API_LOGIN = $"api/v2/account/login";
                public const string API_RENEW_TOKEN = $"api/v2/account/renewToken";
            }

            public static class License
            {
                public const string API_GET = $"api/v1/license";
            }

            public static class Plugin
            {
                public const string API_PULSE = $"appliance/plugin/pulse";
            }
        }
    }
}
