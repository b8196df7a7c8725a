/*
 * Sets up a vCenter plugin for the current appliance. It checks whether the plugin and this
 * appliance are registered on a vCenter, installs or binds the plugin, removes it, and validates
 * vCenter credentials and a proposed plugin IP. Install, upgrade and uninstall run as background
 * tasks through the platform task service, and each returns a mapped task model at once. Inside
 * the task, a lambda reports progress through a command progress monitor and ends with a complete,
 * failed or canceled command response. Failed installs and removals attach a log bundle built by
 * the log data service, which is resolved lazily.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using LanroLia.Common;
using LanroLia.Common.Command;
using LanroLia.Common.Configuration;
using LanroLia.Common.Data.Model;
using LanroLia.Common.Data.Model.Mapper;
using LanroLia.Common.Data.Model.Platform;
using LanroLia.Common.DTO;
using LanroLia.Common.InterfaceProvider.Rest.DataServices;
using LanroLia.Common.Log;
using LanroLia.Common.Services;
using LanroLia.Common.Storage;
using LanroLia.Common.Task;
using LanroLia.DTO;
using MiveRel.vCenter.Utils;
using MiveRel.vCenter.Utils.Models;
using MiveRel.vCenter.Utils.Sessions;
using MiveRel.vCenterPlugin.Common;
using MiveRel.vCenterPlugin.Common.Appliance;
using MiveRel.vCenterPlugin.Common.Appliance.Models.Requests;
using MiveRel.vCenterPlugin.Common.Multiappliance;
using MiveRel.vCenterPlugin.Common.Plugin;
using MiveRel.vCenterPlugin.Common.Plugin.Models;
using MiveRel.vCenterPlugin.InterfaceProvider.Rest.Models;
using MiveRel.vCenterPlugin.Setup.Rest.DTO;
using MiveRel.vCenterPlugin.Setup.Rest.Models;

namespace LanroLia.Platform.InterfaceProvider.vCenter.DataServices.Distributed
{
    /// <summary>
    /// VCenter Setup service api implementation
    /// </summary>
    internal sealed class PluginSetupService
        : DataServiceBase, IPluginSetupService
    {
        /// <summary>
        /// Configuration key whose value, when present and non-empty, replaces the application
        /// version reported by GetPluginBuildInfo. CheckInstalledPlugin passes that version to
        /// Version.Parse, so it has to be a dotted numeric version such as 2.1.0.
        /// </summary>
        private const string CONFIG_PARAM_PLUGIN_CUSTOM_VER = "PluginVersion";
        private const string LOG_BUNDLE_FOLDER = "logBundles";
        /// <summary>
        /// Chosen inside InstallPlugin to select the utility call. DeployPlugin and RedeployPlugin
        /// call VCenterPluginUtils.DeployPlugin, the second with the force flag. DeployAppliance,
        /// UpdateAppliance and ReconfigurePlugin call BindAppliance with the default or the
        /// matching bind type.
        /// </summary>
        internal enum PluginDeploymentType
        {
            /// <summary>
            /// Starting value of every install; it remains only when vCenter has no registration
            /// for this plugin id.
            /// </summary>
            DeployPlugin,
            /// <summary>
            /// The plugin is already registered with multi-appliance support, and this appliance is
            /// bound to it.
            /// </summary>
            DeployAppliance,
            /// <summary>
            /// The registered plugin is deployed again with its certificate thumbprint cleared and
            /// a new manifest URL. Chosen when the plugin IP does not answer ping and this
            /// appliance is the only one bound, or when the IP answers ping but the pulse check
            /// fails.
            /// </summary>
            RedeployPlugin,
            /// <summary>
            /// This appliance is one of several bound to the registered plugin, so its existing
            /// binding is refreshed.
            /// </summary>
            UpdateAppliance,
            /// <summary>
            /// The plugin IP timed out on ping during the accessibility check, so the appliance is
            /// bound with the reconfigure bind type and a fresh manifest URL.
            /// </summary>
            ReconfigurePlugin
        };

        /// <summary>
        /// Static logger shared by every instance and every setup flow in this class.
        /// </summary>
        private static readonly NLog.ILogger Log = PlatformLogManager.GetDefaultLogger("SetupService");

        private IAuthorizationService _authService;
        private ITaskService _taskService;
        /// <summary>
        /// Not set in the constructor. GetLogDataService fills it on first use, and it stays null
        /// if the repository or the service cannot be found.
        /// </summary>
        private ILogDataService _logDataService;
        /// <summary>
        /// Web-side service provider, kept for the lazy repository lookup in GetLogDataService.
        /// </summary>
        private IServiceProvider _serviceProvider;
        /// <summary>
        /// Obtained by casting the registered IModelsMapper, so it is null if that registration is
        /// of another type. It maps vCenter registrations, appliance settings and task DTOs into
        /// API models.
        /// </summary>
        private ComponentsModelMapper _coreMapper;
        private readonly IPlatform _platform;
        /// <summary>
        /// Opaque wizard state held only in memory. Only SaveState writes it and only GetState
        /// reads it.
        /// </summary>
        private object _wizardState;

        /// <summary>
        /// Override read from the PluginVersion setting. It is null when there is no app
        /// configuration or the key is absent.
        /// </summary>
        private string _customVersion;

        /// <summary>
        /// Resolves the authorization and task services from the platform container and the mapper
        /// from the web container. It then passes the web container to the authorization service
        /// and keeps it for later lookups. The custom version is read once here, so later
        /// configuration changes are not picked up by this instance.
        /// </summary>
        public PluginSetupService(IPlatform platform, IServiceProvider webServices) : base(platform)
        {
            _platform = platform;        
            _authService = _platform.Services.GetService<IAuthorizationService>();
            _taskService = _platform.Services.GetService<ITaskService>();
            _coreMapper = webServices.GetService(typeof(IModelsMapper)) as ComponentsModelMapper;
            _authService.Initialize(webServices);
            _serviceProvider = webServices;

            var cfg = _platform.Parameters.AppConfig;
            if (cfg != null)
            {
                _customVersion = cfg.GetValue<string>(CONFIG_PARAM_PLUGIN_CUSTOM_VER);
            }
        }

        /// <summary>
        /// Returns this plugin's registration state on a vCenter, or null when there is nothing to
        /// report. Null results come from: no credentials and no stored installation, a failed
        /// connection, or no registration on a vCenter the stored record does not mention or names
        /// with the same GUID. When a registration exists, it is mapped and enriched with local
        /// build data, an update flag and the vCenter this appliance is installed on.
        /// </summary>
        public PluginRegistrationInfo CheckInstalledPlugin(VCenterCredentials vCenterCreds)
        {
            Log.Info("Check if current appliance is installed on vCenter...");

            var pluginInfo = GetPluginInstanceInfo();
            var cfgProvider = new VCenterConfigurationProvider(_platform);
            var curApplianceCfg = cfgProvider.GetConfiguration();
            
            
            // Without credentials, the stored installation record supplies the vCenter host, user,
            // password and thumbprint. If nothing is stored, there is nothing to check and null is
            // returned.
            if (vCenterCreds == null)
            {
                Log.Warn("Empty vCenter credential passed! Try getting vCenter credential from the local registration store of plugin");
                if (!curApplianceCfg.IsConfigured)
                {
                    Log.Info("Current appliance is not installed on any of vCenter.");
                    return null;
                }

                vCenterCreds = new VCenterCredentials
                {
                    Login = curApplianceCfg.Authentication.User,
                    Password = curApplianceCfg.Authentication.Pwd,
                    Ip = curApplianceCfg.Host,
                    Thumbprint = curApplianceCfg.CertThumbprint
                };
            }

            VCenterExtensionUtils extensionUtils;
            // Connection failures are logged and turned into a null result instead of an
            // exception.
            try
            {
                extensionUtils = VCenterExtensionUtils.ConnectToVCenter(vCenterCreds);
            }
            catch(Exception e)
            {
                Log.Error($"Failed to connect to vCenter '{vCenterCreds.Ip}' to check if plugin installed. Error ('{e.Message}')");
                return null;
            }

            Log.Info(
                $"Checking if MiveRel plugin with id '{pluginInfo.Id}' is installed on vCenter '{vCenterCreds.Ip}'");
            // This GUID is compared below with the stored configuration GUID to tell whether the
            // stored installation refers to this same vCenter.
            var vCenterGUID = extensionUtils.TryGetVCenterGUID();
                
            var vCenterPlugInfo = extensionUtils.FindRegisteredPlugin(pluginInfo.Id, true);
                
            // No registration for this plugin id on the queried vCenter; the outcome then depends
            // only on the stored local record.
            if (vCenterPlugInfo == null)
            {
                Log.Info("No MiveRel plugin installed on vCenter '" + vCenterCreds.Ip + "'");

                if (!curApplianceCfg.IsConfigured)
                {
                    Log.Info("Current VSA appliance not installed on any vCenter");
                    return null;
                }
                
                Log.Warn(
                    $"Current VSA appliance is already installed on vCenter " +
                    $"[host:'{curApplianceCfg.Host}', GUID:'{curApplianceCfg.GUID}']");
                // The stored record points at this vCenter but the plugin is gone, so the local
                // record is stale. It is removed, and null is returned whether or not removal
                // succeeds.
                if (curApplianceCfg.GUID == vCenterGUID)
                {
                    Log.Warn(
                        $"Current VSA appliance has broken configuration about the vCenter installation " +
                        $"[host:'{curApplianceCfg.Host}', GUID:'{curApplianceCfg.GUID}']"
                    );
                    Log.Info(
                        $"Removing configuration about the vCenter installation " +
                        $"[host:'{curApplianceCfg.Host}', GUID:'{curApplianceCfg.GUID}']" +
                        $"from current VSA appliance"
                    );
                    if (cfgProvider.RemoveConfiguration())
                    {
                        Log.Info(
                            "Configuration about the vCenter installation successfully removed from current VSA appliance"
                        );
                    }
                    else
                    {
                        Log.Warn("Failed remove configuration about the vCenter installation from current VSA appliance!");
                    }
                    return null;
                }

                // Reached only when the stored GUID differs from the queried vCenter's GUID,
                // meaning the appliance belongs to another vCenter.
                Log.Warn("*** The plugin does not support multiple installations. Plugin instance can only be installed on a single vCenter");

                // Built by hand because there is no registration to map. Since the GUIDs differ at
                // this point, InstalledOnVCenter always takes the stored host. No update is
                // offered, and multi-appliance support is reported as true.
                var pluginRegInfo = new PluginRegistrationInfo
                {
                    InstalledOnVCenter = curApplianceCfg.GUID != vCenterGUID ? curApplianceCfg.Host : vCenterCreds.Ip,
                    Hypervisor = vCenterCreds.Ip,
                    PluginBuildInfo = GetPluginBuildInfo(),
                    IsUpdateReady = false,
                    IsMultiApplianceSupport = true,
                    // Fill by current app properties
                    Id = pluginInfo.Id,
                    Name = pluginInfo.Name,
                    LastChecked = DateTime.Now.ToString(),
                };
                return pluginRegInfo;
            }
            
            // Registration found. vCenter fields come through the mapper, then the build, id and
            // name are overwritten with this application's own values so the response describes
            // the local build.
            var pluginRegistrationInfo = _coreMapper.Map<PluginRegistrationInfo>(vCenterPlugInfo);

            pluginRegistrationInfo.PluginBuildInfo = GetPluginBuildInfo();
            pluginRegistrationInfo.IsUpdateReady = false;
            // Fill by current app properties
            pluginRegistrationInfo.Id = pluginInfo.Id;
            pluginRegistrationInfo.Name = pluginInfo.Name;
            
            pluginRegistrationInfo.Hypervisor = vCenterCreds.Ip;
            pluginRegistrationInfo.LastChecked = DateTime.Now.ToString();
            // Joins the registered description and version, so description Storage with version
            // 1.2.0 gives Storage v.1.2.0.
            pluginRegistrationInfo.PluginInfo = vCenterPlugInfo.Description + " v." + vCenterPlugInfo.Version;


            // Modify response 
            var regPluginVer = Version.Parse(pluginRegistrationInfo.Version);
            // Compares the registered version (mapped into Version) with the local build version.
            // Registered 1.2.0 and local 1.3.0 set IsUpdateReady to true; an equal or newer
            // registered version leaves it false. Version.Parse throws on empty or non-numeric
            // text, and that exception leaves this method.
            var currentPluginVer = Version.Parse(pluginRegistrationInfo.PluginBuildInfo.Version);
            if (currentPluginVer > regPluginVer)
            {
                pluginRegistrationInfo.IsUpdateReady = true;
            }

            // Same GUID rule as in the unregistered case. A different stored GUID yields the
            // stored host, and a matching GUID yields the queried address.
            if (curApplianceCfg.IsConfigured)
            {
                pluginRegistrationInfo.InstalledOnVCenter = curApplianceCfg.GUID != vCenterGUID ? curApplianceCfg.Host : vCenterCreds.Ip;
            }

            // A missing appliance UID only skips the appliance lookup; the registration result is
            // still returned.
            var applianceUid = ApplianceUtils.GetApplianceUid();
            if (applianceUid == null)
            {
                Log.Error("Failed getting current VSA appliance UID!");
                Log.Warn("*** Check if VSA console service is configured properly (running and accessible) on current appliance ***");
            }
            else
            {
                var applianceName = ApplianceUtils.GetApplianceName();
                Log.Info($"Check if vCenter '{vCenterCreds.Ip}' has information about current appliance " +
                                   $"'{applianceUid}/{applianceName ?? "unknown" }' as an installed plugin|appliance");
                // A match needs the same UID and the same name. Null names are treated as empty,
                // so a null name matches an empty one.
                var applianceInfo = vCenterPlugInfo.Appliances.FirstOrDefault(apl => apl.Uid == applianceUid && (apl.Name ?? "") == (applianceName ?? ""));
                if (applianceInfo != null)
                {
                    // An appliance bound on this vCenter counts as installed here even when there
                    // is no local installation record.
                    if (!curApplianceCfg.IsConfigured)
                    {
                        pluginRegistrationInfo.InstalledOnVCenter = vCenterCreds.Ip;
                    }
                    Log.Warn($"!! vCenter '{vCenterCreds.Ip} has registered appliance " +
                                   $"'{applianceUid}/{applianceName ?? "unknown"}'");
                    Log.Warn($"!! Be sure that you are not using two different VSA appliances with the same UID " +
                                   $"'{applianceUid}' and name '{applianceName}' within one plugin");
                }
            }

            // A non-empty target set by either path above is only logged; the value is returned
            // unchanged.
            if (!string.IsNullOrEmpty(pluginRegistrationInfo.InstalledOnVCenter))
            {
                Log.Warn(
                    $"Current appliance is installed on vCenter " +
                    $"[IP:'{pluginRegistrationInfo.InstalledOnVCenter}', GUID:'{curApplianceCfg?.GUID}']");
                Log.Warn("*** The plugin does not support multiple installations. Plugin instance can only be installed on a single vCenter ***");
            }

            return pluginRegistrationInfo;
        }

        /// <summary>
        /// Reports the local build version, preferring the configured override. The info text is
        /// the application name, then v., then the version, e.g. App with 2.0.1 gives App v.2.0.1.
        /// URLs are empty strings, and the release notes hold one fixed entry.
        /// </summary>
        public PluginBuildInfo GetPluginBuildInfo()
        {
            var ver = ApplicationInfoService.VersionFull;
            if (!string.IsNullOrEmpty(_customVersion))
            {
                ver = _customVersion;
            }

            return new PluginBuildInfo
            {
                Version = ver,
                PluginInfo = ApplicationInfoService.ApplicationName + " v." + ver,
                ApplianceDocumentationUrl = "",
                ProductInstallationUrl = "",
                ReleaseNotes = new List<string>()
                {
                    "Fixed bugs"
                }
            };
        }

        /// <summary>
        /// Identity of this plugin taken from the application info service. Its Id is the key used
        /// to find the registration on vCenter, and its vendor, name, description and version fill
        /// the deploy settings. It always uses the full application version, never the configured
        /// override.
        /// </summary>
        public static PluginInfo GetPluginInstanceInfo()
        {
            return new PluginInfo
            {
                Id = ApplicationInfoService.ApplicationUID,
                Version = ApplicationInfoService.VersionFull,
                Name = ApplicationInfoService.ApplicationName,
                Description = ApplicationInfoService.ApplicationDescription,
                Vendor = ApplicationInfoService.VendorName,
                Build = ApplicationInfoService.Build,
                Type = ApplicationInfoService.PlatformType
            };
        }

        /// <summary>
        /// Gathers the files from GetLogFilesList into a bundle through the log data service and
        /// returns that service's result, or null when no log data service can be resolved. The
        /// management interface address (null when there is none) is passed as the address and is
        /// also used to derive the external setup endpoint.
        /// </summary>
        public string PreparePluginLogBundle()
        {
            // Compose log bundle
            var applianceAddr =  ApplianceUtils.GetApplianceManagementInterface()?.Ip?.ToString();
            return GetLogDataService()?.CollectAndSaveLogs("www-plugin-setup-root", GetLogFilesList(), ApplianceUtils.GetExternalSetupEndpoint(applianceAddr), applianceAddr);
        }


        /// <summary>
        /// Picks one log file by operating system: a fixed absolute path under /var/log on Linux.
        /// Otherwise it uses Logs/LanroLia.log under the process's current working directory, so
        /// that path depends on where the process was started.
        /// </summary>
        public static List<string> GetLogFilesList()
        {
            var result = new List<string>();
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                result.Add("/var/log/miverel/miverel-vcenter-plugin/vCenterPlugin.log");
            }
            else
            {
                result.Add(Path.Combine(Directory.GetCurrentDirectory(), "Logs", "LanroLia.log"));
            }

            return result;
        }


        /// <summary>
        /// Replaces any earlier state with the given reference. GetState returns it until the next
        /// call, and null before the first.
        /// </summary>
        public void SaveState(object state)
        {
            _wizardState = state;
        }

        public object GetState()
        {
            return _wizardState;
        }

        /// <summary>
        /// Starts the install as a background task and returns its mapped task model right away.
        /// The lambda checks the license and input, connects to vCenter, picks the deployment type
        /// from the existing registration, builds deploy settings and calls the plugin utilities.
        /// Success returns plugin, documentation and console URLs, and cancellation returns a
        /// canceled response. Any other exception marks the monitor failed and returns a failed
        /// result with a log bundle.
        /// </summary>
        public TaskModel InstallPlugin(PluginDeploySettings deploySettings)
        {
            var asyncTask = _taskService.ExecuteTask(
                executionContext =>
                {
                    Log.Info("[Install] Installing plugin");
                    Task.Delay(500).Wait(); // workaround! Concurrency bug: install writes to log file and request for license writes to same file, which leads to a crash. Possible cause: incorrectly setup NLog

                    // Created before the try block so the canceled response can still carry the
                    // console URL.
                    var deployResult = new DtoPluginDeployResult
                    {
                        VsaConsoleUrl = VCenterPluginUtils.GetVsaWebConsoleUrl(GetApplianceEndpoint()),
                    };

                    // May be null when no persist service is registered; it is passed to the
                    // plugin utilities as is.
                    var persistStorage = _platform.Services.GetService<IPersistService>()?.Storage;

                    var deployMonitor =
                        new CommandProgressMonitor("Install plugin", executionContext, null);

                    // Baseline type; later branches only replace it when a registration already
                    // exists.
                    var deploymentType = PluginDeploymentType.DeployPlugin;
                    try
                    {
                        // Checked first so an unlicensed appliance fails before any vCenter
                        // connection. Its exception takes the generic failure path below.
                        ValidateLicenseVCenterFlag();
                        // Get current plugin info
                        if (deploySettings.vCenter == null)
                            throw new VCenterException(ErrorModel.ErrorCodeEnum.VCenter_InvalidArgument,
                                "Invalid vCenter settings passed");

                        if (String.IsNullOrEmpty(deploySettings.vCenter.Ip))
                            throw new VCenterException(ErrorModel.ErrorCodeEnum.VCenter_InvalidArgument,
                                "Invalid vCenter settings passed [host:'" + deploySettings.vCenter.Ip + "']  ");

                        // A login without a password is rejected. An empty login is accepted and
                        // passed to the connection as given.
                        if (!String.IsNullOrEmpty(deploySettings.vCenter.Login) && String.IsNullOrEmpty(deploySettings.vCenter.Password))
                            throw new VCenterException(ErrorModel.ErrorCodeEnum.VCenter_InvalidArgument,
                                "Invalid vCenter settings passed, no password specified for user '" + deploySettings.vCenter.Login + "'");

                        // Check if plugin can be installed to target vCenter

                        var service = VCenterExtensionUtils.ConnectToVCenter(deploySettings.vCenter.Ip, deploySettings.vCenter.Login, deploySettings.vCenter.Password);

                        // Get appliance info
                        var appUid = ApplianceUtils.GetApplianceUid();
                        // A missing UID is only logged; ApplianceUid in the deploy settings then
                        // stays null.
                        if (appUid == null)
                        {
                            Log.Warn("No appliance UID configured");
                        }

                        var pluginInfo = GetPluginInstanceInfo();
                        // The presence of a registration for this plugin id decides between a
                        // fresh deploy and the multi-appliance paths.
                        var regInfo = service.FindRegisteredPlugin(pluginInfo.Id, true);

                        // Fields shared by every path. Plugin IP, thumbprints, manifest URL and
                        // appliance data are added per path below.
                        var deploy = new VCenterPluginDeploySettings
                        {
                            // Get from registering entity
                            Id = pluginInfo.Id,
                            Company = pluginInfo.Vendor,
                            Description = pluginInfo.Name,
                            Summary = pluginInfo.Description,
                            Vct = deploySettings.vCenter.Thumbprint,
                            Version = pluginInfo.Version
                        };

                        if (regInfo != null)
                        {
                            // The existing registration accepts several appliances, so this
                            // appliance is bound, updated, or the plugin is redeployed or
                            // reconfigured.
                            if (regInfo.IsMultiApplianceSupport)
                            {
                                Log.Info(
                                    $"VCenter '{deploySettings.vCenter.Ip}' has already registered MiveRel plugin " +
                                    $"[support_multi_appliance:'{regInfo.IsMultiApplianceSupport}']");

                                // Default for this branch; the checks below may replace it.
                                deploymentType = PluginDeploymentType.DeployAppliance;

                                var cfgProvider = new VCenterConfigurationProvider(_platform);
                                var curApplianceCfg = cfgProvider.GetConfiguration();

                                var vCenterGUID = service.TryGetVCenterGUID();

                                var curApplianceUID = ApplianceUtils.GetApplianceUid();
                                var curApplianceName = ApplianceUtils.GetApplianceName();

                                Log.Info($"Check if appliance with GUID '{curApplianceUID}' (current appliance) is already " +
                                         $"registered as appliance on target vCenter '{deploySettings.vCenter.Ip}'");
                                // Without a local UID the registered-appliance checks are skipped,
                                // and only the accessibility check below can change the type.
                                if (curApplianceUID != null)
                                {

                                    // Lazy filter of the registered appliances carrying this UID;
                                    // it is counted below.
                                    var apl = regInfo.Appliances.Where(
                                        (apl) =>
                                        {
                                            return apl.Uid == curApplianceUID;
                                        });
                                    if (apl != null)
                                    {
                                        // Exactly one match that is also the only appliance on the
                                        // plugin leads to probing the plugin IP. Exactly one match
                                        // among several appliances becomes UpdateAppliance. Any
                                        // other count, zero included, is logged as an error and
                                        // keeps DeployAppliance.
                                        if (apl.Count() == 1)
                                        {
                                            if (regInfo.Appliances.Length == 1)
                                            {
                                                Log.Warn(
                                                    $"Plugin has already installed the one appliance which is is the current one. So plugin should be redeployed");
                                                
                                                Log.Info($"Check if plugin accessible via IP '{regInfo.PluginIp}'");
                                                // Pings the plugin IP with a 15000 ms timeout. If it
                                                // answers, it is kept only when a cluster appliance
                                                // responds there; otherwise install stops. Any
                                                // non-success status treats the IP as free and
                                                // selects RedeployPlugin. A PingException from Send
                                                // ends in the generic failure path.
                                                if (new Ping().Send(regInfo.PluginIp,(int)TimeSpan.FromSeconds(15).TotalMilliseconds).Status == IPStatus.Success)
                                                {
                                                    Log.Info($"IP '{regInfo.PluginIp}' is used now, check if its used by MiveRel vCenter plugin");
                                                    // A null cluster lookup means whatever answers at
                                                    // the plugin IP is not a cluster appliance, so the
                                                    // address is refused.
                                                    if (MultiapplianceUtils.TryGetClusterApplianceInfo(regInfo.PluginIp) == null)
                                                    {
                                                        Log.Error($"Configured plugin IP '{regInfo.PluginIp}' is already used by the non-MiveRel appliance host thus " +
                                                                  $"we can't reuse it for the plugin");
                                                        
                                                        throw new VCenterException(ErrorModel.ErrorCodeEnum.VCenter_FailedNetworkOperation,
                                                            $"Configured plugin IP '{regInfo.PluginIp}' can't be reused");
                                                        
                                                    }
                                                }
                                                else
                                                {
                                                    Log.Info($"IP '{regInfo.PluginIp}' is not used thus plugin can be safely redeployed using this IP");
                                                    deploymentType = PluginDeploymentType.RedeployPlugin;
                                                }
                                                
                                            }
                                            else
                                            {
                                                deploymentType = PluginDeploymentType.UpdateAppliance;
                                            }
                                        }
                                        else
                                        {
                                            Log.Error($"'{regInfo.Appliances.Length}' appliances with the same " +
                                                      $"UID are bound to plugin on vCenter '{deploySettings.vCenter.Ip}'");
                                        }
                                    }
                                }
                                else
                                {
                                    Log.Info($"Appliance with GUID '{curApplianceUID}' (current appliance) is NOT " +
                                             $"registered as plugin on target vCenter '{deploySettings.vCenter.Ip}'");
                                }

                                // Every type except RedeployPlugin goes through a second
                                // accessibility check of the registered plugin IP before settings
                                // are built.
                                if (deploymentType != PluginDeploymentType.RedeployPlugin) // Redeployment is always force
                                {
                                    // Check the plugin state
                                    Log.Info($" Check if plugin installed on vCenter '{deploySettings.vCenter.Ip}' " +
                                                $"is accessible via its plugin IP '{regInfo.PluginIp}'");
                                    // A successful reply plus a failed pulse switches to
                                    // RedeployPlugin, and a successful reply plus a pulse keeps
                                    // the current type. A timeout switches to ReconfigurePlugin,
                                    // and any other status aborts the install.
                                    var reply  = new Ping().Send(regInfo.PluginIp, (int)TimeSpan.FromSeconds(15).TotalMilliseconds);

                                    if (reply.Status == IPStatus.Success)
                                    {
                                        // Check the plugin accessibility   
                                        if (!MultiapplianceUtils.TryPulseAppliance(regInfo.PluginIp))
                                        {
                                            Log.Warn($"Installed plugin is not accessible via IP '{regInfo.PluginIp}'. " +
                                                     $"Let's redeploy the plugin on vCenter '{deploySettings.vCenter.Ip}' " +
                                                     $"with the only one appliance '{curApplianceName}' bound");
                                            deploymentType = PluginDeploymentType.RedeployPlugin;
                                        }
                                        else
                                        {
                                            Log.Info($"Installed plugin is accessible via IP '{regInfo.PluginIp}'. " +
                                                     $"Keep installed the plugin on vCenter '{deploySettings.vCenter.Ip}' " +
                                                     $"and bind current appliance '{curApplianceName}'");
                                        }
                                    }
                                    else if(reply.Status == IPStatus.TimedOut)
                                    {
                                        Log.Warn($"Installed plugin is not accessible via IP '{regInfo.PluginIp}'. " +
                                                 $"Let's redeploy the plugin on vCenter '{deploySettings.vCenter.Ip}' " +
                                                 $"with the only one appliance '{curApplianceName}' bound");
                                        deploymentType = PluginDeploymentType.ReconfigurePlugin;
                                    }
                                    else
                                    {
                                        Log.Error($"Failed to check plugin accessibility via IP '{regInfo.PluginIp}'. " +
                                                  $"Status ('{reply.Status}')");
                                        
                                        throw new VCenterException(ErrorModel.ErrorCodeEnum.VCenter_FailedNetworkOperation,
                                            $"Configured plugin IP '{regInfo.PluginIp}' is invalid");
                                    }
                                }
                               

                                // Defaults for binding to the existing plugin: the registered
                                // plugin thumbprint and the plugin IP requested by the caller.
                                deploy.PluginCertThumbprint = regInfo.Thumbprint;
                                deploy.PluginIp = deploySettings.Settings.PluginIp;
                                
                                // Redeploy and reconfigure rebuild the plugin at the requested IP.
                                // The old thumbprint is cleared, and a multi-appliance manifest
                                // URL is built for that IP.
                                if (deploymentType == PluginDeploymentType.RedeployPlugin || deploymentType == PluginDeploymentType.ReconfigurePlugin)
                                {
                                    deploy.PluginCertThumbprint = "";
                                    deploy.PluginManifestUrl =
                                        VCenterPluginUtils.GetPluginManifestUrlForMultiAppliance(deploySettings.Settings.PluginIp);
                                }

                                // These appliance details let the plugin reach this appliance.
                                // ApplianceUid is the UID read before this branch, not the one
                                // read again inside it.
                                deploy.ApplianceUrl =
                                    ApplianceUtils.GetExternalApplianceEndpoint();
                                deploy.ApplianceCertThumbprint = ApplianceUtils.GetApplianceWebConsoleCertificateThumbprint();
                                deploy.ApplianceName = ApplianceUtils.GetApplianceName();
                                deploy.ApplianceUid = appUid;
                            }
                            else
                            {
                                // A registration without multi-appliance support cannot take
                                // another installation, so the install fails here.
                                throw new VCenterException(
                                    ErrorModel.ErrorCodeEnum.VCenter_InstallationNotSupported,
                                    $"Plugin already installed on vCenter '{deploySettings.vCenter.Ip}'");
                            }
                        }
                        else
                        {
                            // Fresh install, where vCenter capability sets the layout. With
                            // multi-appliance support, the plugin runs at the caller's plugin IP
                            // and this appliance is bound to it. Otherwise the plugin is served
                            // from this appliance's own address.
                            if (service.CheckIfMultiapplianceSupported())
                            {
                                deploy.PluginCertThumbprint = "";
                                deploy.PluginIp = deploySettings.Settings.PluginIp;
                                deploy.PluginManifestUrl =
                                   VCenterPluginUtils.GetPluginManifestUrlForMultiAppliance(deploySettings.Settings.PluginIp);

                                deploy.ApplianceUrl =
                                    ApplianceUtils.GetExternalApplianceEndpoint();
                                deploy.ApplianceCertThumbprint =
                                    ApplianceUtils.GetApplianceWebConsoleCertificateThumbprint();
                                deploy.ApplianceName = ApplianceUtils.GetApplianceName();
                                deploy.ApplianceUid = appUid;
                            }
                            else
                            {
                                // Plugin IP comes from this appliance's management interface (null
                                // if none), and both the manifest URL and the certificate
                                // thumbprint are this appliance's own.
                                deploy.PluginIp = ApplianceUtils.GetApplianceManagementInterface()?.Ip?.ToString();
                                deploy.PluginManifestUrl =
                                    VCenterPluginUtils.GetPluginManifestUrlForAppliance(deploy.PluginIp);
                                deploy.PluginCertThumbprint = ApplianceUtils.GetApplianceWebConsoleCertificateThumbprint();
                            }
                        }

                        VCenterPluginDeployResult result = null;

                        // Every enum value has a case. Each call receives the vCenter credentials,
                        // deploy settings, progress monitor, storage and the task's cancel token.
                        switch (deploymentType)
                        {
                            case PluginDeploymentType.DeployPlugin:
                                result = VCenterPluginUtils.DeployPlugin(deploySettings.vCenter, deploy,
                                    deployMonitor, persistStorage,
                                    executionContext.CancelToken);
                                break;
                            case PluginDeploymentType.ReconfigurePlugin:
                                result = VCenterPluginUtils.BindAppliance(deploySettings.vCenter, deploy,
                                    deployMonitor, persistStorage,
                                    executionContext.CancelToken,
                                    VCenterPluginUtils.ApplianceBindType.ReconfigurePlugin);
                                break;
                            case PluginDeploymentType.DeployAppliance:
                                result = VCenterPluginUtils.BindAppliance(deploySettings.vCenter, deploy,
                                    deployMonitor, persistStorage,
                                    executionContext.CancelToken);
                                break;
                            case PluginDeploymentType.UpdateAppliance:
                                result = VCenterPluginUtils.BindAppliance(deploySettings.vCenter, deploy,
                                    deployMonitor, persistStorage,
                                    executionContext.CancelToken,
                                    VCenterPluginUtils.ApplianceBindType.UpdateAppliance);
                                break;
                            case PluginDeploymentType.RedeployPlugin:
                                result = VCenterPluginUtils.DeployPlugin(deploySettings.vCenter, deploy,
                                    deployMonitor, persistStorage,
                                    executionContext.CancelToken, true);
                                break;
                        }

                        // Built from the vCenter version reported by the deploy call, the vCenter
                        // address, the plugin id and a freshly read appliance UID.
                        deployResult.PluginUrl =
                            VCenterUtils.BuildPluginUrlWithinVCenter(result.VCenterVersion,
                                deploySettings.vCenter.Ip,
                                deploy.Id, ApplianceUtils.GetApplianceUid());
                        deployResult.ApplianceDocumentationUrl =
                            "https://docs.vendor.example/resource-library/san-and-nas/";

                        deployMonitor.Completed("Installation completed");

                        Log.Info("[Install] Installation complete.");

                        // Records the deployment as an appliance event attributed to the vCenter
                        // login.
                        ApplianceUtils.WriteApplianceEvent($"Plugin deployed to vCenter '{deploySettings.vCenter.Ip}'",
                            EntityType.vCenterUser, deploySettings.vCenter.Login, 3);

                        // Success wraps the deploy result in a complete operation result inside a
                        // complete command response.
                        return CommandResponse.CreateCompleteResponse(DtoOperationResult.Complete(deployResult));
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is reported without failing the monitor or building a log
                        // bundle.
                        Log.Error("[Install] Installation canceled.");
                        return CommandResponse.CreateCanceledOperationResponse(deployResult, "Deploy canceled");
                    }
                    catch (Exception e)
                    {

                        // General failures are logged with message and stack trace, and the
                        // monitor is marked failed. Control then falls through to the failed
                        // response below.
                        Log.Error($"[Install] Failed to install plugin. Error ('{e.Message}') \n");
                        Log.Error(e.StackTrace ?? "");

                        deployMonitor.Failed("Installation failed");
                    }

                    // Reached only after the general catch. The log bundle is built synchronously
                    // inside the task, and its result (null without a log service) goes into the
                    // failure.
                    return CommandResponse.CreateCompleteResponse(DtoOperationResult.Failed(
                        "MiveRel vCenter Plugin deployment has failed. To troubleshoot the issue, please download and review the installation logs",
                        PreparePluginLogBundle()));
                },
                "DeployPlugin", "Deploy vCenter plugin", true);

            // The estimate is set after the task starts; the caller follows progress through the
            // returned task model.
            asyncTask.UpdateTimeRemained("~30 sec");
            return _coreMapper.Map<TaskModel>(asyncTask.GetDto());
        }

        /// <summary>
        /// Runs as a background task in the same way as InstallPlugin. It honours a cancellation
        /// request; otherwise it returns a complete result when an upgrade result exists, or a
        /// failed result with a log bundle when none does.
        /// </summary>
        public TaskModel UpgradePlugin(PluginUpgradeSettings upgradeSettings)
        {
            var asyncTask = _taskService.ExecuteTask(
                executionContext =>
                {
                    Task.Delay(500).Wait(); // workaround! Concurrency bug: install writes to log file and request for license writes to same file, which leads to a crash. Possible cause: incorrectly setup NLog

                    var persistStorage = _platform.Services.GetService<IPersistService>()?.Storage;

                    DtoPluginDeployResult operationResult = null;

                    if (Configuration.ProvideStubData && upgradeSettings.vCenter.Ip.StartsWith("1.1."))
                    {
                    }

                    // Cancellation is checked once, before the outcome is evaluated.
                    if (executionContext.CancelToken.IsCancellationRequested)
                    {
                        return CommandResponse.CreateCanceledOperationResponse(operationResult, "Upgrade canceled");
                    }

                    string logBundleUrl = null;
                    // A missing result counts as failure and triggers log bundle collection. A
                    // present one is recorded as an appliance event attributed to the vCenter
                    // login.
                    if (operationResult == null)
                    {
                        logBundleUrl = PreparePluginLogBundle();
                    }
                    else
                    {
                        ApplianceUtils.WriteApplianceEvent($"Plugin upgraded on vCenter '{upgradeSettings.vCenter.Ip}'",
                            EntityType.vCenterUser, upgradeSettings.vCenter.Login, 3);
                    }
                    return CommandResponse.CreateCompleteResponse(operationResult == null ? DtoOperationResult.Failed(
                        "MiveRel vCenter Plugin upgrade has failed. To troubleshoot the issue, please download and review the upgrade logs",
                        logBundleUrl)
                        : DtoOperationResult.Complete(operationResult));
                },
                nameof(UpgradePlugin), "Upgrade vCenter plugin", true);

            asyncTask.UpdateTimeRemained("~30 sec");
            return _coreMapper.Map<TaskModel>(asyncTask.GetDto());
        }

        /// <summary>
        /// Runs removal as a background task. It removes the listed appliances from the vCenter
        /// plugin and reports completion, cancellation, or failure with a log bundle.
        /// </summary>
        public TaskModel UnInstallPlugin(PluginRemoveSettings removeSettings)
        {
            var asyncTask = _taskService.ExecuteTask(
                executionContext =>
                {
                    Task.Delay(500).Wait(); // See InstallPlugin

                    var persistStorage = _platform.Services.GetService<IPersistService>()?.Storage;

                    var removeMonitor =
                        new CommandProgressMonitor("Uninstall plugin", executionContext, null);

                    DtoPluginDeployResult operationResult = null;

                    // Provide removal in case of plugin gui button pressed in maintenance mode
                    if (removeSettings == null || removeSettings.vCenter == null)
                    {
                        // The credentials and the single appliance entry are taken from this
                        // appliance's stored plugin configuration.
                        Log?.Info($"Uninstall current appliance ...");

                        var cfg = VCenterPluginConfigurationProvider.BindToPlatform(_platform).GetConfiguration();
                        // No stored configuration means nothing to remove; this failure carries no
                        // log bundle.
                        if (cfg == null)
                        {
                            Log.Error($"Current appliance is not installed on any vCenter");
                            return CommandResponse.CreateCompleteResponse(DtoOperationResult.Failed(
                                "MiveRel vCenter Plugin uninstallation has failed. Current appliance is not installed on any vCenter",
                                null));
                        }
                        else
                        {
                            Log.Info($"Current appliance is installed on vCenter '{cfg.VCenter.Host}'");
                            // The rebuilt request names only this appliance, so only its binding
                            // is removed.
                            removeSettings = new PluginRemoveSettings
                            {
                                vCenter = new VCenterCredentials()
                                {
                                    Ip = cfg.VCenter.Host,
                                    Login = cfg.VCenter.Authentication.User,
                                    Password = cfg.VCenter.Authentication.Pwd,
                                    Id = cfg.VCenter.GUID,
                                    Thumbprint = cfg.VCenter.CertThumbprint
                                },
                                Appliances = new PluginApplianceSettings[]
                                {
                                    new PluginApplianceSettings
                                    {
                                        CertThumbprint = cfg.Appliance.ApplianceCertThumbprint,
                                        Ip = cfg.Appliance.ApplianceIP,
                                        Name = cfg.Appliance.ApplianceName,
                                        Uid = cfg.Appliance.ApplianceUid
                                    }
                                }
                            };
                        }
                    }
                    
                    // Clear appliance from plugin
                    try
                    {
                        // Appliance settings are mapped to bind settings, the form the removal
                        // utility takes.
                        var bindSettings = _coreMapper.Map<List<VCenterApplianceBindSettings>>(removeSettings.Appliances);
                        
                        VCenterPluginUtils.RemoveAppliances(removeSettings.vCenter, bindSettings, removeMonitor,
                            persistStorage, executionContext.CancelToken);

                        // Checked only after the removal call returns, so a canceled run may
                        // already have removed appliances.
                        if (executionContext.CancelToken.IsCancellationRequested)
                        {
                            return CommandResponse.CreateCanceledOperationResponse(operationResult, "Uninstall canceled");
                        }

                        ApplianceUtils.WriteApplianceEvent(
                            $"Plugin uninstalled from vCenter '{removeSettings.vCenter.Ip}'",
                            EntityType.vCenterUser, removeSettings.vCenter.Login, 3);

                        Log?.Info("[UnInstall][Finished] Plugin uninstall finished");
                        removeMonitor?.Completed($"Uninstall completed");

                        // Success carries no plugin URL but still returns the documentation and
                        // console URLs.
                        return CommandResponse.CreateCompleteResponse(
                            DtoOperationResult.Complete(
                                new DtoPluginDeployResult()
                                {
                                    PluginUrl = null, // URL is not aviable when we try to unregister plugin
                                    ApplianceDocumentationUrl =
                                        "https://docs.vendor.example/resource-library/san-and-nas/",
                                    VsaConsoleUrl = VCenterPluginUtils.GetVsaWebConsoleUrl(GetApplianceEndpoint()),
                                }));
                       
                    }
                    catch(Exception e)
                    {
                        // Failures are logged and the monitor is marked failed. Execution then
                        // continues to the failed response with a log bundle.
                        Log?.Error($"[UnInstall] Failed to uninstall plugin. Error ('{e.Message}') \n");
                        Log?.Error(e.StackTrace ?? "");

                        removeMonitor.Failed("Uninstall failed");
                    }

                    return CommandResponse.CreateCompleteResponse(DtoOperationResult.Failed(
                        "MiveRel vCenter Plugin uninstallation has failed. To troubleshoot the issue, please download and review the uninstallation logs",
                        PreparePluginLogBundle()));
                },
                "RemovePlugin", "Uninstall vCenter plugin", true);

            // As with install, the estimate is set after start and the caller follows the returned
            // task model.
            asyncTask.UpdateTimeRemained("~30 sec");
            return _coreMapper.Map<TaskModel>(asyncTask.GetDto());
        }

        /// <summary>
        /// Checks vCenter reachability and the user's setup privileges, returning the certificate
        /// thumbprint and any error in the result instead of throwing. vCenter errors keep their
        /// code, and an aggregate wrapping a vCenter error is unwrapped. Any other aggregate is
        /// reported as a network failure, and other exception types leave the method.
        /// </summary>
        public VCenterValidationInfo ValidateConnection(VCenterCredentials creds)
        {
            var result = new VCenterValidationInfo();
            try
            {
                // The thumbprint is set before the privilege check, so a result carrying an
                // access-denied error still includes it.
                result.Thumbprint = VCenterPluginUtils.ValidateVCenterConnection(creds);

                var apiSession = VCenterApiSession.ConnectByCreds(creds.Ip, creds.Login,
                    creds.Password);

                // Missing the setup privilege set raises an access-denied error, which is caught
                // just below and stored in the result.
                if (!apiSession.HasPrivilegesOn(VCenterPrivilegeSets.SETUP_PRIVILEGES))
                {
                    throw new VCenterException(ErrorModel.ErrorCodeEnum.VCenter_AccessDenied,
                        "Provided user has no sufficient rights");
                }
            }
            catch (VCenterException e)
            {
                result.Error = new ErrorModel() { Message = e.Message, ErrorCode = e.ErrorCode };
            }
            catch (AggregateException e)
            {
                // Only the first inner exception of the aggregate is examined.
                if (e.InnerException is VCenterException ve)
                {
                    result.Error = new ErrorModel() { Message = ve.Message, ErrorCode =  ve.ErrorCode};
                }
                else
                {
                    result.Error = new ErrorModel() { Message = e.Message, ErrorCode = ErrorModel.ErrorCodeEnum.VCenter_FailedNetworkOperation};
                }
            }

            return result;
        }
     
        /// <summary>
        /// Combines the node id and description from the appliance environment with the configured
        /// flag, external endpoint and name from the appliance utilities.
        /// </summary>
        public ApplianceInfo GetApplianceInfo()
        {
            var applianceInfo = ApplianceUtils.GetApplianceEnvironment();

            return new ApplianceInfo()
            {
                ApplianceConfigured = ApplianceUtils.IsApplianceConfigured(applianceInfo),
                Endpoint = ApplianceUtils.GetExternalApplianceEndpoint(),
                Id = applianceInfo.NodeId,
                Name = ApplianceUtils.GetApplianceName(),
                Description = applianceInfo.Description
            };
       }

        /// <summary>
        /// Used to build the console URL in install and uninstall results.
        /// </summary>
        public static string GetApplianceEndpoint()
        {
            return ApplianceUtils.GetExternalApplianceEndpoint();
        }
     
        /// <summary>
        /// Throws NotLicensed when the license or its flags cannot be read, and again when the
        /// vCenter plugin flag is not allowed. It returns normally only when both checks pass.
        /// </summary>
        private void ValidateLicenseVCenterFlag()
        {
            var applianceLicense =
                ApplianceUtils.GetApplianceLicense();
            if (applianceLicense?.Flags == null)
            {
                throw new VCenterException(ErrorModel.ErrorCodeEnum.NotLicensed, $"Failed to get license information.");
            }

            if (!ApplianceUtils.ApplianceAllowed(ApplianceLicenseFlag.VcenterPluginAllowed, applianceLicense))
            {
                throw new VCenterException(ErrorModel.ErrorCodeEnum.NotLicensed,
                    $"The functionality is not licensed.");
            }
        }

        /// <summary>
        /// Lazily resolves the log data service through the data service repository, using
        /// double-checked locking on this instance. A null lookup is not cached, so later calls try
        /// again.
        /// </summary>
        private ILogDataService GetLogDataService()
        {
            if (_logDataService != null)
                return _logDataService;
            lock (this)
            {
                if (_logDataService != null)
                    return _logDataService;
                _logDataService =
                    (_serviceProvider.GetService(typeof(IDataServiceRepository)) as IDataServiceRepository)
                    ?.GetService<ILogDataService>();
            }

            return _logDataService;
        }
        
        /// <summary>
        /// Classifies a proposed plugin IP. It gives INVALID_ADDRESS when the IP does not parse and
        /// OUT_OF_SUBNET outside the management subnet; otherwise ping decides. Secondary setup is
        /// VALID only when the address answers. For primary setup a timeout is VALID, another
        /// failure is OUT_OF_RANGE, and an answer is IN_USE unless a cluster appliance there
        /// releases the address. Exceptions after parsing give VALIDATION_FAIL.
        /// </summary>
        public PluginInterfaceValidationResult ValidatePluginIp(PluginInterfaceSettings pluginInterface)
        {
            // SecondarySetup is compared with true, so any other value means primary setup.
            if (pluginInterface.SecondarySetup == true)
            {
                Log.Info($@"Validating plugin IP '{pluginInterface?.PluginIp ?? "undefined"}' for secondary plugin setup");
            }
            else
            {
                Log.Info($@"Validating plugin IP '{pluginInterface?.PluginIp ?? "undefined"}' for primary plugin setup");
            }

            var result = new PluginInterfaceValidationResult();

            IPAddress addr;
            try
            {
                // Any parse error, including a null or malformed string, is caught and reported as
                // INVALID_ADDRESS.
                addr = IPAddress.Parse(pluginInterface.PluginIp) ?? throw new Exception();
            }
            catch
            {
                Log.Error($@"Failed to convert value '{pluginInterface.PluginIp}' to IP address");
                result.Status = PluginInterfaceValidationStatus.INVALID_ADDRESS;

                return result;
            }

            try
            {
                // The subnet check runs before any ping. It also returns false when the management
                // interface cannot be determined, so such addresses show as OUT_OF_SUBNET.
                if (!AddressInManagementSubnet(addr))
                {
                    result.Status = PluginInterfaceValidationStatus.OUT_OF_SUBNET;
                    return result;
                }

                // One ping with a 5000 ms timeout sets the initial classification for both setup
                // kinds.
                var reply = new Ping().Send(addr, (int)TimeSpan.FromSeconds(5).TotalMilliseconds);
                if (pluginInterface.SecondarySetup == true)
                {
                    if(reply.Status != IPStatus.Success)
                    {
                        Log.Info($@"Plugin IP '{addr}' is out of range or failed to reach");
                        result.Status = PluginInterfaceValidationStatus.OUT_OF_RANGE;
                        return result;
                    }

                    Log.Info($@"Plugin IP '{addr}' did respond on ping command");
                    result.Status = PluginInterfaceValidationStatus.VALID;
                    result.ValidIpAddress = addr.ToString();
                    Log.Info($@"Plugin IP '{addr}' is valid for secondary setup");
                }
                else
                {
                    // For primary setup only a timeout counts as free; other failures, such as an
                    // unreachable destination, are OUT_OF_RANGE.
                    if(reply.Status == IPStatus.TimedOut)
                    {
                        Log.Info($@"Plugin IP '{addr}' doesn't respond on ping command");
                        result.Status = PluginInterfaceValidationStatus.VALID;
                        result.ValidIpAddress = addr.ToString();
                        Log.Info($@"Plugin IP '{addr}' is valid for primary setup");
                        return result;
                    }
                    if(reply.Status != IPStatus.Success)
                    {
                        Log.Info($@"Plugin IP '{addr}' is out of range or failed to reach");
                        result.Status = PluginInterfaceValidationStatus.OUT_OF_RANGE;
                        return result;
                    }
                    Log.Info($@"Plugin IP '{addr}' responds to ping command");
                    Log.Info($@"Test if plugin IP '{addr}' is used by orphaned plugin instance");
                    // The address answers. If a cluster appliance responds there, it is pulsed and
                    // given 10 seconds, then pinged again. The first timeout means the address was
                    // released and makes it VALID.
                    if ( MultiapplianceUtils.TryGetClusterApplianceInfo(pluginInterface.PluginIp) != null)
                    {
                        MultiapplianceUtils.TryPulseAppliance(pluginInterface.PluginIp);
                        Thread.Sleep(TimeSpan.FromSeconds(10));

                        // Trace: ping with retries at 3, decrement to 2 and ping, decrement to 1
                        // and ping, decrement to 0 and stop. That is at most three pings of up to
                        // 15000 ms each after the 10 second wait.
                        var retries = 3;
                        do
                        {
                            reply = new Ping().Send(addr, (int)TimeSpan.FromSeconds(15).TotalMilliseconds);
                            if (reply.Status == IPStatus.TimedOut)
                            {
                                Log.Info($@"Plugin IP '{addr}' has been released " +
                                              $@"by remote plugin and can be re-used for the new plugin setup!");
                                result.Status = PluginInterfaceValidationStatus.VALID;
                                result.ValidIpAddress = addr.ToString();
                                return result;
                            }
                        } while (--retries > 0);
                    }

                    // The address still answers, or no cluster appliance was found there.
                    Log.Warn($@"Plugin IP '{addr}' is already in use");
                    result.Status = PluginInterfaceValidationStatus.IN_USE;
                }

            }
            catch (Exception e)
            {
                // Ping exceptions and any other failures after parsing end here.
                Log.Error($@"Failed to validate plugin IP '{addr}'. Error: {e.Message}");
                result.Status = PluginInterfaceValidationStatus.VALIDATION_FAIL;
            }
            return result;
        }

        private bool AddressInManagementSubnet(IPAddress addr)
        {
            Log.Info($@"Checking if IP address '{addr}' belongs to subnet of management adapter");
            try
            {
                var netMan = ApplianceUtils.GetApplianceManagementInterface();
                if (netMan == null)
                    throw new Exception("No configured management adapter found");

                var manAdapterIp = netMan.Ip.ToString();

                var manInterface = ApplianceUtils.GetInterfaceAdapter(manAdapterIp);
                if (manInterface == null)
                    throw new Exception("No network interface for management adapter address '"+
                                        manAdapterIp+"' found");

                // Matching on the string form picks the exact unicast entry, so the right prefix
                // length is used on adapters with several addresses.
                var manUniAddress = manInterface
                    .GetIPProperties().UnicastAddresses.FirstOrDefault(adr => adr.Address.ToString() == manAdapterIp);

                if (manUniAddress == null)
                    throw new Exception("No network interface unicast address information found for address '"+
                                        manAdapterIp+"'");
                
                Log.Info($@"Validating if IP '{addr}' belongs to management interface's subnet '{manUniAddress.Address}/{manUniAddress.PrefixLength}'");

                var managementNetwork = new Microsoft.AspNetCore.HttpOverrides.IPNetwork(
                    manUniAddress.Address,
                    manUniAddress.PrefixLength);
                
                if (!managementNetwork.Contains(addr))
                {
                    Log.Info($@"IP '{addr}' is out of the management interface subnet");
                    return false;
                }

                Log.Info($@"IP '{addr}' is within the management interface subnet");
                return true;
            }
            catch (Exception e)
            {
                Log.Error($"Subnet validation failed. Error: {e.Message}");
                return false;
            }
        }
    }
}
