/*
 * Backs the REST data service for the plugin setup wizard. It checks whether this appliance's
 * plugin is registered on a vCenter and runs install, upgrade and uninstall as platform tasks. The
 * constructor takes the authorization and task services from the platform, takes the model mapper
 * and service provider from the web services, and reads an optional version override from app
 * config. GetPluginBuildInfo and GetPluginInstanceInfo supply the identity and version that
 * CheckInstalledPlugin compares and InstallPlugin registers. Install and uninstall each wrap their
 * work in a task lambda that reports through a progress monitor and records an appliance event on
 * success; on failure they return a failed result carrying a log bundle from
 * PreparePluginLogBundle. CheckInstalledPlugin and UnInstallPlugin fall back to the stored vCenter
 * registration when no target is passed, while ValidateConnection and ValidatePluginIp are
 * stand-alone checks that report most failures inside their result objects.
 */
using System.ComponentModel;
using LanroLia.Common;
using LanroLia.Common.Command;
using LanroLia.Common.Storage;
using LanroLia.Common.Task;
using LanroLia.Common.Data.Model.Platform;
using LanroLia.Common.DTO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using MiveRel.vCenter.Utils;
using LanroLia.Common.Data.Model.Mapper;
using LanroLia.Common.InterfaceProvider.Rest.DataServices;
using LanroLia.Common.Log;
using LanroLia.Common.Services;
using MiveRel.vCenter.Utils.Models;
using MiveRel.vCenterPlugin.Common.Appliance;
using MiveRel.vCenterPlugin.Common.Plugin;
using MiveRel.vCenterPlugin.Common.Plugin.Models;
using MiveRel.vCenterPlugin.InterfaceProvider.Rest.Models;
using MiveRel.vCenterPlugin.Setup.Rest.DTO;
using MiveRel.vCenterPlugin.Setup.Rest.Models;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using MiveRel.vCenterPlugin.Common;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace MiveRel.vCenterPlugin.Setup.Rest.DataServices.Distributed {
    /// <summary>
    /// Setup service
    /// </summary>
    internal sealed class PluginSetupService : DataServiceBase, IPluginSetupService {
        private static readonly ILogger Log = PlatformLogManager.GetDefaultLogger("SetupService");
        /// <summary>
        /// Key in the app configuration whose value, when non-empty, replaces the build version
        /// reported by GetPluginBuildInfo.
        /// </summary>
        private const string CONFIG_PARAM_PLUGIN_CUSTOM_VER = "PluginVersion";
        private const string LOG_BUNDLE_FOLDER = "logBundles";
        private IAuthorizationService _authService;
        private ITaskService _taskService;
        private ILogDataService _logDataService;
        private IServiceProvider _serviceProvider;
        private ComponentsModelMapper _coreMapper;
        private readonly IPlatform _platform;
        /// <summary>
        /// Holds whatever object the wizard last passed to SaveState; it lives only in this
        /// instance's memory and is returned as-is by GetState.
        /// </summary>
        private object _wizardState;
        /// <summary>
        /// Read once in the constructor; stays null when the app configuration is absent or has no
        /// PluginVersion entry.
        /// </summary>
        private string _customVersion = null;
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="platform">Platform</param>
        /// <param name="webServices">Web services</param>
        public PluginSetupService(IPlatform platform, IServiceProvider webServices) : base(platform) {
            _platform = platform;
            // These two services come from the platform container, while the mapper, service
            // provider and log data service come from the web services provider passed in.
            _authService = _platform.Services.GetService<IAuthorizationService>();
            _taskService = _platform.Services.GetService<ITaskService>();
            _coreMapper = (webServices.GetService(typeof(IModelsMapper)) as ComponentsModelMapper);
            // The authorization service is initialized against the web services provider during
            // construction, so it is ready as soon as the instance exists.
            _authService.Initialize(webServices);
            _serviceProvider = webServices;
            var config = _platform.Parameters.AppConfig;
            if (config != null) {
                _customVersion = config.GetValue<string>(CONFIG_PARAM_PLUGIN_CUSTOM_VER);
            }
        }
        #region IPluginSetupService interface
        /// <summary>
        /// Check if plugin already installed on vCenter instance.
        /// IMPORTANT: only single installation on vCenter instance (host) currently supported !
        /// </summary>
        /// <returns>Plugin installed on vCenter instance</returns>
        /// <param name="vCenterCreds">vCenter connection credentials (login, password, server IP, thumbprint)</param>
        public PluginRegistrationInfo CheckInstalledPlugin(VCenterCredentials vCenterCreds) {
            Log.Info("Check if current appliance is installed on vCenter...");
            // The application UID carried in this info is what identifies this plugin among the
            // extensions registered on vCenter.
            var plugin = GetPluginInstanceInfo();
            // The stored vCenter configuration serves both as a credential fallback and as the
            // record of whether this appliance already registered itself somewhere.
            var config = new VCenterConfigurationProvider(_platform).GetConfiguration();
            // With no credentials from the caller, the stored host, user, password and thumbprint
            // are used instead; with nothing stored the answer is null, meaning not installed.
            if(vCenterCreds == null) {
                Log.Warn("Empty vCenter credential passed! Try getting vCenter credential from the local registarion store of plugin");
                if(!config.IsConfigured) {
                    Log.Info("Current appliance is not installed on any of vCenter.");
                    return null;
                }
                vCenterCreds = new VCenterCredentials() {
                    Login = config.Authentication.User,
                    Password = config.Authentication.Pwd,
                    Ip = config.Host,
                    Thumbprint = config.CertThumbprint
                };
            }
            VCenterExtensionUtils vCtrExt;
            // A connection failure is logged and also yields null, the same value returned when
            // nothing is installed.
            try {
                vCtrExt = VCenterExtensionUtils.ConnectToVCenter(vCenterCreds);
            } catch(Exception ex) {
                Log.Error($"Failed to connect to vCenter '{vCenterCreds.Ip}' to check if plugin installed. Error ('{ex.Message}')");
                return null;
            }
            Log.Info($"Checking if MiveRel plugin with id '{plugin.Id}' is installed on vCenter '{vCenterCreds.Ip}'");
            // The GUID of the vCenter just connected to is compared with the stored GUID to decide
            // whether the stored registration points at this vCenter or another one.
            var currentVCenterGuid = vCtrExt.TryGetVCenterGUID();
            var vCtrPlugExt = vCtrExt.FindRegisteredPlugin(plugin.Id);
            // Plugin not registered here: if the appliance has a stored registration, a built info
            // is returned naming where it is installed, with update readiness forced off.
            if(vCtrPlugExt == null) {
                Log.Info("No MiveRel plugin installed on vCenter '" + vCenterCreds.Ip + "'");
                if(!config.IsConfigured) {
                    Log.Info("Current appliance not installed on any vCenter");
                    return null;
                }
                Log.Warn($"Current appliance is already installed on vCenter [host:'{config.Host}', GUID:'{ config.GUID }']");
                Log.Warn("*** The plugin does not support multiple installations. Plugin instance can only be installed on a single vCenter");
                return new PluginRegistrationInfo {
                    InstalledOnVCenter = (config.GUID != currentVCenterGuid) ? config.Host : vCenterCreds.Ip,
                    Hypervisor = vCenterCreds.Ip,
                    PluginBuildInfo = GetPluginBuildInfo(),
                    IsUpdateReady = false,
                    Id = plugin.Id,
                    Name = plugin.Name,
                    LastChecked = DateTime.Now.ToString(),
                };
            }
            // The registered extension found on vCenter is mapped into the result, then identity
            // and build fields are overwritten with this appliance's own values.
            var info = _coreMapper.Map<PluginRegistrationInfo>(vCtrPlugExt);
            info.PluginBuildInfo = GetPluginBuildInfo();
            info.IsUpdateReady = false;
            info.Id = plugin.Id;
            info.Name = plugin.Name;
            info.Hypervisor = vCenterCreds.Ip;
            // Version.Parse throws on a missing or malformed version string, and that exception
            // leaves this method. Example: registered 1.2.0 against build 1.3.0 marks an update as
            // ready; 1.3.0 against 1.3.0 does not. The build version honours the PluginVersion
            // override, so a configured override changes this comparison.
            Version instVersion = Version.Parse(info.Version);
            if(Version.Parse(info.PluginBuildInfo.Version) > instVersion) {
               info.IsUpdateReady = true;
            }
            info.LastChecked = DateTime.Now.ToString();
            info.PluginInfo = vCtrPlugExt.Description + " v." + vCtrPlugExt.Version;
            // A stored registration takes precedence; otherwise, in multi-appliance mode, the
            // registered appliance list is searched for this appliance.
            if(config.IsConfigured) {
                info.InstalledOnVCenter = config.GUID != currentVCenterGuid ? config.Host : vCenterCreds.Ip;
            } else if(info.IsMultiApplianceMode) {
                Log.Info("Check if current appliance is already installed on target vCenter");
                // A null appliance UID skips the search and leaves InstalledOnVCenter as the
                // mapper set it.
                var currentApplianceId = ApplianceService.GetApplianceUid();
                if(currentApplianceId != null) {
                    // appliance name is optional, make fallback if not configured
                    var currentApplianceName = ApplianceService.GetApplianceName();
                    Log.Info($"Checking if current appliance '{ currentApplianceId }/{ (currentApplianceName??"unknown") }' is already installed on vCenter '{vCenterCreds.Ip}'");
                    // Both the Uid and the name must match, with a missing name on either side
                    // treated as an empty string, so an unnamed appliance matches only an unnamed
                    // entry.
                    if(vCtrPlugExt.Appliances.FirstOrDefault((apl) => apl.Uid == currentApplianceId && (apl.Name??"") == (currentApplianceName??"")) != null) {
                        info.InstalledOnVCenter = vCenterCreds.Ip;
                    }
                } else {
                    Log.Error("Failed getting current VSA appliance Uid!");
                    Log.Warn("*** Check if VSA console service is configured properly (running and accessible) on current appliance ***");
                }
            }
            // Any non-empty InstalledOnVCenter marks the appliance as already installed; these
            // warnings only log that, and the info is returned either way.
            if(!string.IsNullOrEmpty(info.InstalledOnVCenter)) {
                Log.Warn($"Current appliance is installed on vCenter [IP:'{info.InstalledOnVCenter}', GUID:'{config?.GUID}']");
                Log.Warn("*** The plugin does not support multiple installations. Plugin instance can only be installed on a single vCenter ***");
            }
            return info;
        }

        /// <summary>
        /// Get plugin build info
        /// </summary>
        /// <returns>Plugin build info object</returns>
        public PluginBuildInfo GetPluginBuildInfo() {
            // Example: with PluginVersion set to 2.0.1 in the app config, both Version and
            // PluginInfo report 2.0.1; with it empty or absent, the three-part application version
            // is used.
            string version = ApplicationInfoService.VersionThreeParts;
            if(!string.IsNullOrEmpty(_customVersion)) {
                version = _customVersion;
            }
            return new PluginBuildInfo {
                Version = version,
                PluginInfo = ApplicationInfoService.ApplicationName + " v." + version,
                ApplianceDocumentationUrl = "",
                ProductInstallationUrl = "",
                ReleaseNotes = new List<string> { "Fixed bugs" },
            };
        }

        /// <summary>
        /// Get plugin instance description.
        /// </summary>
        /// <returns>Plugin info object.</returns>
        public PluginInfo GetPluginInstanceInfo() {
            // Unlike GetPluginBuildInfo, Version here always comes from the application info and
            // ignores the PluginVersion override, so InstallPlugin registers that version on
            // vCenter.
            return new PluginInfo {
                Id = ApplicationInfoService.ApplicationUID,
                Version = ApplicationInfoService.VersionThreeParts,
                Name = ApplicationInfoService.ApplicationName,
                Description = ApplicationInfoService.ApplicationDescription,
                Vendor = ApplicationInfoService.VendorName,
                Build = ApplicationInfoService.Build,
                Type = ApplicationInfoService.PlatformType
            };
        }

        /// <summary>
        /// Preserve plugin or current configuration logs into bundle
        /// </summary>
        /// <returns>URL to bundle file on plugin or current configuration</returns>
        public string PreparePluginLogBundle() {
            // The management interface IP may be null; it is passed both to build the external
            // setup endpoint and to the log collector.
            var applianceIP = ApplianceService.GetApplianceManagementInterface()?.Ip?.ToString();
            // Returns null when no log data service can be resolved; otherwise it returns whatever
            // the collector yields for the listed log files.
            return GetLogDataService()?.CollectAndSaveLogs("www-plugin-setup-root",
                                         GetLogFilesList(),
                                         ApplianceService.GetExternalSetupEndpoint(applianceIP),
                                         applianceIP);
        }

        public static List<string> GetLogFilesList() {
            var logFiles = new List<string>();
            // Linux uses a fixed log path; every other OS resolves the log under the process's
            // current working directory, so the result depends on where the process was started.
            if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) {
                logFiles.Add("/var/log/miverel/miverel-vcenter-plugin/vCenterPlugin.log");
            } else {
                logFiles.Add(Path.Combine(Directory.GetCurrentDirectory(), "Logs", "LanroLia.log"));
            }
            return logFiles;
        }

        #region IPluginSetupService: Container interface
        // Container interface
        // NOTE: container is used to persist state in wizard UI,
        // it is more conveniet to use browser's local storage or similar
        public void SaveState(object state) {
            // Replaces any earlier state; GetState returns null until the first save.
            _wizardState = state;
        }
        public object GetState() {
            return _wizardState;
        }
        #endregion

        /// <summary>
        /// Install plugin task
        /// </summary>
        /// <returns>Task model object of plugin install task</returns>
        /// <param name="deploySettings">Deployment settings, see <see cref="PluginDeploySettings"/> class for details</param>
        public TaskModel InstallPlugin(PluginDeploySettings deploySettings) {
            // The lambda runs under the task service as a named task; its CommandResponse, not a
            // thrown exception, reports success, cancellation or failure.
            var task = _taskService.ExecuteTask((executionContext) => {
                Log.Info("[Install] Installing plugin");
                Task.Delay(500).Wait();
                // The console URL is filled in up front so that even the canceled response carries
                // it.
                var result = new DtoPluginDeployResult() {
                    VsaConsoleUrl = VCenterPluginUtils.GetVsaWebConsoleUrl(GetApplianceEndpoint())
                };
                var storage = _platform.Services.GetService<IPersistService>()?.Storage;
                // Success marks this monitor completed and a non-cancellation exception marks it
                // failed; the cancellation path leaves it untouched.
                var progress = new CommandProgressMonitor("Install plugin", executionContext, null);
                try {
                    // The connection uses only IP, login and password; the vCenter thumbprint
                    // entered by the user travels in the plugin settings instead.
                    var vCtrExt = VCenterExtensionUtils.ConnectToVCenter(deploySettings.vCenter.Ip, deploySettings.vCenter.Login, deploySettings.vCenter.Password);
                    var currentApplianceId = ApplianceService.GetApplianceUid();
                    // A missing UID is only logged; it is passed on as null wherever the settings
                    // below use it.
                    if (currentApplianceId == null) {
                        Log.Warn("No appliance UID configured");
                    }
                    var plugin = GetPluginInstanceInfo();
                    // The lookup result picks both the branch that fills the settings and whether
                    // the plugin is deployed fresh or bound.
                    var vCenterPlugin = vCtrExt.FindRegisteredPlugin(plugin.Id, false);
                    VCenterPluginDeploySettings pluginSettings = new VCenterPluginDeploySettings {
                        Id = plugin.Id,
                        Company = plugin.Vendor,
                        Description = plugin.Name,
                        Summary = plugin.Description,
                        Vct = deploySettings.vCenter.Thumbprint,
                        Version = plugin.Version
                    };
                    // Three cases: registered with multi-appliance support binds this appliance to
                    // it; registered without that support fails; not registered deploys, in
                    // multi-appliance form when vCenter supports it and in standalone form
                    // otherwise.
                    if (vCenterPlugin != null) {
                        if (vCenterPlugin.IsMultiApplianceSupport) {
                            // Reuses the thumbprint of the existing registration so the bound
                            // appliance joins the same plugin entry.
                            pluginSettings.PluginCertThumbprint = vCenterPlugin.Thumbprint;
                            // taking plugin ip from entered data
                            pluginSettings.PluginIp = deploySettings.Settings.PluginIp;
                            // need to take localhost ip and https 443 port in all cases, since it is registering remote appliance
                            pluginSettings.ApplianceUrl = ApplianceService.GetExternalApplianceEndpoint(null);
                            // since appliance web API is tunneled over https
                            pluginSettings.ApplianceCertThumbprint = ApplianceService.GetApplianceWebConsoleCertificateThumbprint();
                            pluginSettings.ApplianceName = ApplianceService.GetApplianceName();
                            pluginSettings.ApplianceUid = currentApplianceId;
                        } else {
                            // Caught by the general handler below, so the task ends as a failed
                            // result with a log bundle, not as an exception to the caller.
                            throw new VCenterException(ErrorModel.ErrorCodeEnum.CannotBindAppliance, "Plugin already installed on vCenter '" + deploySettings.vCenter.Ip + "'");
                        }
                    } else { // plugin is not registered yet
                        if (vCtrExt.CheckIfMultiapplianceSupported()) {
                            // With no existing registration to reuse, the plugin thumbprint is
                            // left empty and the manifest URL is built from the IP the user
                            // entered.
                            pluginSettings.PluginCertThumbprint = "";
                            // taking plugin ip from entered data
                            pluginSettings.PluginIp = deploySettings.Settings.PluginIp;
                            // need to take local machine ip in order to get plugin manifests (unified with standalone inst proces)
                            pluginSettings.PluginManifestUrl = VCenterPluginUtils.GetPluginManifestUrlForMultiAppliance(
                                deploySettings.Settings.PluginIp);
                            // since appliance web API is tunneled over https
                            pluginSettings.ApplianceUrl = ApplianceService.GetExternalApplianceEndpoint(null);
                            // pass self-signed cert thumbprint
                            pluginSettings.ApplianceCertThumbprint = ApplianceService.GetApplianceWebConsoleCertificateThumbprint();
                            pluginSettings.ApplianceName = ApplianceService.GetApplianceName();
                            pluginSettings.ApplianceUid = currentApplianceId;
                        } else {
                            // Standalone registration uses the appliance's own management IP and
                            // web console certificate, and sets no appliance URL, name or UID.
                            pluginSettings.PluginIp = ApplianceService.GetApplianceManagementInterface()?.Ip?.ToString();
                            // not pass appliance url (throws exception in case of unnecessary data)
                            // registration unified with standalone inst proces
                            pluginSettings.PluginManifestUrl = VCenterPluginUtils.GetPluginManifestUrlForAppliance(
                                                                    pluginSettings.PluginIp);
                            pluginSettings.PluginCertThumbprint = ApplianceService.GetApplianceWebConsoleCertificateThumbprint();
                        }
                    }
                    VCenterPluginDeployResult deployResult;
                    // The same null check as above selects deployment or binding; both get the
                    // cancellation token and the persistent storage, which is null if no persist
                    // service is registered.
                    if (vCenterPlugin == null) {
                        deployResult = VCenterPluginUtils.DeployPlugin(deploySettings.vCenter,
                                                            pluginSettings,
                                                            progress,
                                                            storage,
                                                            executionContext.CancelToken);
                    } else {
                        deployResult = VCenterPluginUtils.BindAppliance(deploySettings.vCenter,
                                                                        pluginSettings,
                                                                        progress,
                                                                        storage,
                                                                        executionContext.CancelToken);
                    }
                    // Builds the link to the plugin inside the vCenter UI from the vCenter version
                    // that the deploy or bind reported.
                    result.PluginUrl = VCenterUtils.BuildPluginUrlWithinVCenter(deployResult.VCenterVersion,
                                                                                deploySettings.vCenter.Ip,
                                                                                pluginSettings.Id,
                                                                                ApplianceService.GetApplianceUid());
                    result.ApplianceDocumentationUrl = "https://docs.vendor.example/resource-library/san-and-nas/";
                    progress.Completed("Installation completed");
                    Log.Info("[Install] Installation complete.");
                    // Records the deployment as an appliance event attributed to the vCenter login
                    // that was used.
                    ApplianceService.WriteApplianceEvent("Plugin deployed to vCenter '" + deploySettings.vCenter.Ip + "'.",
                                                 Common.Appliance.Models.Requests.EntityType.Appliance,
                                                 deploySettings.vCenter.Login, 3, 1000);
                    return CommandResponse.CreateCompleteResponse(
                        DtoOperationResult.Complete(result));
                } catch (OperationCanceledException) {
                    Log.Error("[Install] Installation canceled.");
                    return CommandResponse.CreateCanceledOperationResponse(result, "Deploy canceled");
                } catch (Exception e) {
                    Log.Error("[Install] Failed to install plugin. Error ('" + e.Message + "') \n");
                    Log.Error(e.StackTrace ?? "");
                    progress.Failed("Installation failed");
                }
                // Reached only after an exception; the failed result carries the log bundle
                // reference for download, which is null if the log service cannot be resolved.
                return CommandResponse.CreateCompleteResponse(DtoOperationResult.Failed(
                    "MiveRel vCenter Plugin deployment has failed. To troubleshoot the issue, please download and review the installation logs",
                    PreparePluginLogBundle()));
            }, "DeployPlugin", "Deploy vCenter plugin", true);
            // The remaining-time text is a fixed estimate; the caller receives the task as a
            // mapped model.
            task.UpdateTimeRemained("~30 sec");
            return _coreMapper.Map<TaskModel>(task.GetDto());
        }

        public TaskModel UpgradePlugin(PluginUpgradeSettings upgradeSettings) {
            var task = _taskService.ExecuteTask((executionContext) => {
                Task.Delay(500).Wait();
                var storage = _platform.Services.GetService<IPersistService>()?.Storage;
                DtoPluginDeployResult result = null;
                // A cancellation already requested at this point returns a canceled response
                // straight away.
                if(executionContext.CancelToken.IsCancellationRequested) {
                    return CommandResponse.CreateCanceledOperationResponse(result, "Upgrade canceled");
                }
                string logsBundle = null;
                if(result == null) {
                    logsBundle = PreparePluginLogBundle();
                } else {
                    ApplianceService.WriteApplianceEvent("Plugin upgraded on vCenter '" + upgradeSettings.vCenter.Ip + "'.",
                                             Common.Appliance.Models.Requests.EntityType.Appliance,
                                             upgradeSettings.vCenter.Login, 3, 1000);
                }
                return CommandResponse.CreateCompleteResponse(result == null ?
                    DtoOperationResult.Failed("MiveRel vCenter Plugin upgrade has failed. To troubleshoot the issue, please download and review the upgrade logs",
                                    logsBundle) :
                    DtoOperationResult.Complete(result));
            }, "UpgradePlugin", "Upgrade vCenter plugin", true);
            task.UpdateTimeRemained("~30 sec");
            return _coreMapper.Map<TaskModel>(task.GetDto());
        }

        /// <summary>
        /// Uninstall plugin
        /// </summary>
        /// <returns>Task model object.</returns>
        /// <param name="removeSettings">Remove settings, see<see cref="PluginRemoveSettings"/> </param>
        public TaskModel UnInstallPlugin(PluginRemoveSettings removeSettings) {
            var task = _taskService.ExecuteTask((executionContext) => {
                Task.Delay(500).Wait();
                var storage = _platform.Services.GetService<IPersistService>()?.Storage;
                var progress = new CommandProgressMonitor("Uninstall plugin", executionContext);
                DtoPluginDeployResult result = null;
                // Without a target vCenter, the stored plugin configuration supplies the
                // credentials and a single appliance entry, so this appliance removes only itself.
                if(removeSettings == null || removeSettings.vCenter == null) {
                    Log.Info("Uninstall current appliance ...");
                    var vCenterPluginConf = VCenterPluginConfigurationProvider.BindToPlatform(_platform).GetConfiguration();
                    // Nothing stored means nothing to uninstall; this failure carries no log
                    // bundle, unlike the exception path.
                    if(vCenterPluginConf == null) {
                        Log.Error("Current appliance is not installed on any vCenter");
                        return CommandResponse.CreateCompleteResponse(
                            DtoOperationResult.Failed(@"MiveRel vCenter Plugin uninstallation has failed. Current appliance is not installed on any vCenter", null));
                    }
                    Log.Info("Current appliance is installed on vCenter '" + vCenterPluginConf.VCenter.Host + "'");
                    removeSettings = new PluginRemoveSettings {
                        vCenter = new VCenterCredentials {
                            Ip = vCenterPluginConf.VCenter.Host,
                            Login = vCenterPluginConf.VCenter.Authentication.User,
                            Password = vCenterPluginConf.VCenter.Authentication.Pwd,
                            Id = vCenterPluginConf.VCenter.GUID,
                            Thumbprint = vCenterPluginConf.VCenter.CertThumbprint
                        },
                        Appliances = new PluginApplianceSettings[] {
                            new PluginApplianceSettings {
                                CertThumbprint = vCenterPluginConf.Appliance.ApplianceCertThumbprint,
                                Ip = vCenterPluginConf.Appliance.ApplianceIP,
                                Name = vCenterPluginConf.Appliance.ApplianceName,
                                Uid = vCenterPluginConf.Appliance.ApplianceUid
                            }
                        }
                    };
                }
                try {
                    // The appliance settings are mapped into bind settings, and RemoveAppliances
                    // unregisters them from the vCenter under this application's UID.
                    var bindSettings = _coreMapper.Map<List<VCenterApplianceBindSettings>>(removeSettings.Appliances);
                    var vCenterVersion = VCenterPluginUtils.RemoveAppliances(
                                                                removeSettings.vCenter,
                                                                ApplicationInfoService.ApplicationUID,
                                                                bindSettings,
                                                                progress,
                                                                storage,
                                                                executionContext.CancelToken);
                    // Cancellation is checked only after removal returns, so a token tripped
                    // during removal is reported here as canceled rather than completed.
                    if(executionContext.CancelToken.IsCancellationRequested) {
                        return CommandResponse.CreateCanceledOperationResponse(result, "Uninstall canceled");
                    }
                    ApplianceService.WriteApplianceEvent("Plugin uninstalled from vCenter '" + removeSettings.vCenter.Ip + "'.",
                                                 Common.Appliance.Models.Requests.EntityType.Appliance,
                                                 removeSettings.vCenter.Login, 3, 1000);
                    Log?.Info("[UnInstall][Finished] Plugin uninstall finished");
                    progress?.Completed("Uninstall completed");
                    // Success carries no plugin URL, only the documentation link and this
                    // appliance's console URL.
                    return CommandResponse.CreateCompleteResponse(
                        DtoOperationResult.Complete(
                            new DtoPluginDeployResult() {
                                PluginUrl = null,
                                ApplianceDocumentationUrl = "https://docs.vendor.example/resource-library/san-and-nas/",
                                VsaConsoleUrl = VCenterPluginUtils.GetVsaWebConsoleUrl(GetApplianceEndpoint())
                            }));
                } catch(Exception e) {
                    // Any failure is logged, marks progress failed and falls through to the failed
                    // response with a log bundle.
                    Log?.Error("[UnInstall] Failed to uninstall plugin. Error ('" + e.Message + "') \n");
                    Log?.Error(e.StackTrace ?? "");
                    progress.Failed("Uninstall failed");
                }
                return CommandResponse.CreateCompleteResponse(
                    DtoOperationResult.Failed(
                        "MiveRel vCenter Plugin uninstallation has failed. To troubleshoot the issue, please download and review the uninstallation logs",
                        PreparePluginLogBundle()));
            }, "RemovePlugin", "Uninstall vCenter plugin", true);
            task.UpdateTimeRemained("~30 sec");
            return _coreMapper.Map<TaskModel>(task.GetDto());
        }

        /// <summary>
        /// Validate vCenter connection
        /// </summary>
        /// <returns>vCenter validation info object</returns>
        /// <param name="creds">vCenter account credentials</param>
        public VCenterValidationInfo ValidateConnection(VCenterCredentials creds) {
            // Thumbprint is set only when validation succeeds; on a caught failure the result
            // carries an Error instead.
            VCenterValidationInfo result = new VCenterValidationInfo();
            try {
                result.Thumbprint = VCenterPluginUtils.ValidateVCenterConnection(creds);
            } catch (VCenterException e) {
                // A VCenterException wrapping another VCenterException reports the inner message
                // and code; any other case is reported as invalid credentials with the outer
                // message.
                if (e.InnerException is VCenterException) {
                    result.Error = new ErrorModel() {
                        Message = e.InnerException.Message,
                        ErrorCode = ((VCenterException)e.InnerException).ErrorCode
                    };
                } else {
                    result.Error = new ErrorModel() {
                        Message = e.Message,
                        ErrorCode = ErrorModel.ErrorCodeEnum.InvalidCredentials
                    };
                }
            } catch (AggregateException ae) {
                // AggregateException is unwrapped by the same rule; exceptions of any other type
                // are not caught here and leave the method.
                if (ae.InnerException is VCenterException) {
                    result.Error = new ErrorModel() {
                        Message = ae.InnerException.Message,
                        ErrorCode = ((VCenterException)ae.InnerException).ErrorCode
                    };
                } else {
                    result.Error = new ErrorModel() {
                        Message = ae.Message,
                        ErrorCode = ErrorModel.ErrorCodeEnum.InvalidCredentials
                    };
                }
            }
            return result;
        }
        /// <summary>
        /// Get plugin appliance info
        /// - if appliance configured
        /// - appliance endpoint
        /// </summary>
        /// <returns>Plugin Appliance info object</returns>
        public ApplianceInfo GetApplianceInfo() {
            // The environment is read once and used for the configured flag, node id and
            // description, so all three come from the same snapshot.
            var appEnvironment = ApplianceService.GetApplianceEnvironment();
            return new ApplianceInfo() {
                ApplianceConfigured = ApplianceService.IsApplianceConfigured(appEnvironment),
                Endpoint = ApplianceService.GetExternalApplianceEndpoint(),
                Id = appEnvironment.NodeId,
                Name = ApplianceService.GetApplianceName(),
                Description = appEnvironment.Description
            };
        }

        /// <summary>
        /// Returns the external endpoint with default arguments; the install and uninstall tasks
        /// use it to build the console URL.
        /// </summary>
        public static string GetApplianceEndpoint() {
            return ApplianceService.GetExternalApplianceEndpoint();
        }
        #endregion

        /// <summary>
        /// Resolves the log data service lazily with double-checked locking on this instance; a
        /// null result is not cached, so a later call tries again.
        /// </summary>
        private ILogDataService GetLogDataService() {
            if(_logDataService != null)
                return _logDataService;
            lock(this) {
                if(_logDataService != null)
                    return _logDataService;
                _logDataService = (_serviceProvider.GetService(typeof(IDataServiceRepository))
                                        as IDataServiceRepository)?.GetService<ILogDataService>();
            }
            return _logDataService;
        }

        /// <summary>
        /// Validate plugin IP for setup/re-registration
        /// </summary>
        /// <returns>The plugin ip.</returns>
        /// <param name="pluginInterface">Plugin interface.</param>
        public PluginInterfaceValidationResult ValidatePluginIp(PluginInterfaceSettings pluginInterface) {
            // Parsing happens outside the try, so a string that is not an IP address throws to the
            // caller instead of returning OUT_OF_RANGE.
            var ipAddress = IPAddress.Parse(pluginInterface.PluginIp);
            var result = new PluginInterfaceValidationResult();
            try {
                Ping ping = new Ping();
                // A timeout means nothing answers, so the address is free and VALID for the
                // plugin; a reply means IN_USE; any other status, or an exception from the ping,
                // becomes OUT_OF_RANGE.
                PingReply reply = ping.Send(ipAddress, (int)TimeSpan.FromSeconds(15).TotalMilliseconds);
                if (reply.Status == IPStatus.TimedOut) {
                    result.Status = PluginInterfaceValidationStatus.VALID;
                    result.ValidIpAddress = ipAddress.ToString();
                }
                else if (reply.Status == IPStatus.Success) {
                    result.Status = PluginInterfaceValidationStatus.IN_USE;
                }
                else {
                    throw new Exception("Address '" + pluginInterface.PluginIp + "' is out of range");
                }
            }
            catch {
                return new PluginInterfaceValidationResult() {
                    Status = PluginInterfaceValidationStatus.OUT_OF_RANGE
                };
            }
            // An IN_USE address may belong to an appliance in a multi-appliance cluster; if
            // cluster appliance info is returned, that appliance is pulsed and the address pinged
            // again to see whether it becomes free.
            if (result.Status == PluginInterfaceValidationStatus.IN_USE) {
                // try to ping appliance (@in case if address belongs to multiappliance VSA cluster)
                // also would be good to check via hashing if it is right appliance
                var applianceInfo = Common.Multiappliance.MultiapplianceUtils.TryGetClusterApplianceInfo(
                    pluginInterface.PluginIp);
                if(applianceInfo != null) {
                    Common.Multiappliance.MultiapplianceUtils.TryPulseAppliance(pluginInterface.PluginIp);
                    // since it is pulsed up we need to check if no pings show
                    // need to add timeout to give time appliance to get up
                    Thread.Sleep(TimeSpan.FromSeconds(10));
                    // Trace: with attempts at 3 it pings once, drops to 2 and repeats while still
                    // IN_USE, then 1, then 0 stops, so at most three pings of up to 15 seconds
                    // each; a timeout on any try sets VALID and ends the loop.
                    int attempts = 3;
                    do {
                        Ping ping = new Ping();
                        PingReply reply = ping.Send(ipAddress, (int)TimeSpan.FromSeconds(15).TotalMilliseconds);
                        if(reply.Status == IPStatus.TimedOut) {
                            result.Status = PluginInterfaceValidationStatus.VALID;
                            result.ValidIpAddress = ipAddress.ToString();
                        }
                    } while (--attempts > 0 && result.Status == PluginInterfaceValidationStatus.IN_USE);
                }
            }
            // Returns IN_USE if no re-ping timed out, VALID with the address if one did, or the
            // first ping's status when no cluster appliance was found.
            return result;
        }


    }
}
