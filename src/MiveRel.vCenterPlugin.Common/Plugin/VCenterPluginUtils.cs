/*
 * Runs the appliance side of a vCenter plugin's life cycle. It deploys the plugin with this
 * appliance as its first member, binds more appliances to a plugin that is already registered in
 * multi-appliance mode, removes single appliances or the whole plugin, and refreshes this
 * appliance's address, certificate thumbprint and name on vCenter. Each public operation checks
 * its arguments, opens a vCenter API session, reads the registered extension through
 * VCenterExtensionUtils, and then changes the local cluster certificate, keepalived and Nginx
 * options through MultiapplianceUtils. Deploy and bind record an undo action after each local or
 * vCenter change and run these newest first if a later step throws. On success they store a
 * DtoPluginRegistrationInfo through VCenterRegistrationRepository and return it mapped to
 * VCenterPluginDeployResult, with progress reported on an optional IOperationProgress.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using NLog;
using LanroLia.Common.Configuration;
using static LanroLia.Common.Data.Model.Platform.ErrorModel;
using LanroLia.Common.Log;
using LanroLia.Common.Progress;
using LanroLia.Common.Storage;
using LanroLia.Utils;
using MiveRel.vCenter.Utils;
using MiveRel.vCenter.Utils.DTO;
using MiveRel.vCenter.Utils.Extensions;
using MiveRel.vCenter.Utils.Models;
using MiveRel.vCenter.Utils.Sessions;
using MiveRel.vCenterPlugin.Common.Appliance;
using MiveRel.vCenterPlugin.Common.Multiappliance;
using MiveRel.vCenterPlugin.Common.Mappers;
using MiveRel.vCenterPlugin.Common.Multiappliance.Models;
using MiveRel.vCenterPlugin.Common.Plugin.Models;
using MiveRel.vCenterPlugin.Common.Security;

namespace MiveRel.vCenterPlugin.Common.Plugin
{    
    /// <summary>
    /// MiveRel vCenter plugin utils
    /// </summary>
    public static class VCenterPluginUtils
    {
        /// <summary>
        /// Type of plugin appliance binding operation
        /// </summary>
        public enum ApplianceBindType
        {
            //Default binding type - use vCenter states to get needed handling
            Normal,
            //Appliance update mode, the new data will be posted to an exiting one, in case no appliance found - new one will be added
            UpdateAppliance,
            //Reinstall plugin mode, In this mode plugin itself will be updated with the new configuration.
            ReconfigurePlugin
        }        

        /// <summary>
        /// Default vCenter API version
        /// </summary>
        public const string VCENTER_DEFAULT_VER = "6.7";

        /// <summary>
        /// Constant values
        /// </summary>
        private static class PluginConstants
        {
            /// <summary>
            /// Plugin manifest download path for appliance mode
            /// </summary>
            public const string PLUGIN_MANIFEST_URL = "/plugin.json";

            /// <summary>
            /// Plugin manifest download path for multi-appliance mode
            /// </summary>
            public const string PLUGIN_MANIFEST_URL_MULTI_APPLIANCE = "/plugin.json";
        }

        /// <summary>
        /// Runs once before the class is first used and creates the one logger, named
        /// "PluginService", that every static method writes to.
        /// </summary>
        static VCenterPluginUtils()
        {
            Log = PlatformLogManager.GetDefaultLogger("PluginService");
        }

        /// <summary>
        /// Logging target
        /// </summary>
        private static readonly ILogger Log;

        /// <summary>
        /// Log data received events
        /// </summary>
        /// <param name="e"></param>
        internal static void ProcessErrorLogger(DataReceivedEventArgs e, string prefix, string on_null = "")
        {
            // A null event or null Data is how System.Diagnostics signals that a redirected output
            // stream has closed. That case is logged at Info level as the prefix followed by the
            // on_null text, whose default is the empty string.
            if (e?.Data == null)
            {
                Log.Info(prefix + on_null);
            }
            else
            {
                //Mask password on log printing
                string maskedStr = RegexHelper.MaskField(e.Data, "password", ":", " ***", "-");
                // Every non-null line is logged at Error level, whatever its content.
                // RegexHelper.MaskField first replaces the value that follows a "password" key, so
                // the raw value is not written to the log.
                Log.Error(prefix + maskedStr);
            }
        }

        /// <summary>
        /// Makes plugin URL
        /// </summary>
        /// <param name="pluginEndpoint">Plugin url</param>
        /// <returns>Web console url</returns>
        public static string GetVsaWebConsoleUrl(string pluginEndpoint)
        {
            return pluginEndpoint.TrimEnd(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar) + "/index.html";
        }
        
        /// <summary>
        /// Makes plugin manifest url
        /// </summary>
        /// <param name="pluginIp">Plugin metadata url</param>
        /// <returns>Plugin manifest url</returns>
        public static string GetPluginManifestUrlForAppliance(string pluginIp)
        {
            return "https://" + pluginIp + PluginConstants.PLUGIN_MANIFEST_URL;
        }

        /// <summary>
        /// Makes plugin manifest url for multi appliance mode
        /// </summary>
        /// <param name="pluginIp">Plugin metadata url</param>
        /// <returns>Plugin manifest url</returns>
        public static string GetPluginManifestUrlForMultiAppliance(string pluginIp)
        {
            // Uses its own constant, but both constants hold "/plugin.json", so for the same input
            // this returns the same string as GetPluginManifestUrlForAppliance.
            return "https://" + pluginIp + PluginConstants.PLUGIN_MANIFEST_URL_MULTI_APPLIANCE;
        }

        /// <summary>
        /// Makes the https base url for the given host
        /// </summary>
        /// <param name="ip">Host address</param>
        /// <returns>Base url or null when no host provided</returns>
        public static string GetPluginJsonUrl(string ip)
        {
            // Null or empty input returns null instead of a URL, so callers have to check the
            // result before using it.
            if (!string.IsNullOrEmpty(ip))
            {
                return UriHelper.BuildAbsolute("https", new HostString(ip));
            }

            return null;
        }

        /// <summary>
        /// Validate vCenter endpoint
        /// </summary>
        /// <param name="vCenterCreds"></param>
        /// <returns></returns>
        public static string ValidateVCenterConnection(VCenterCredentials vCenterCreds)
        {
            // Returns the vCenter certificate thumbprint only when the host answers a ping and a
            // REST session can be opened. Every failure path ends in a VCenterException that has
            // one of two error codes.
            try
            {
                try
                {
                    // The timeout is ten seconds expressed in milliseconds (10000). Ping.Send
                    // throws PingException on resolution or network errors, and the inner catch
                    // folds that together with a non-Success reply.
                    var pingVCenter = new Ping().Send(vCenterCreds.Ip, (int)TimeSpan.FromSeconds(10).TotalMilliseconds);
                    if (pingVCenter == null || pingVCenter.Status != IPStatus.Success)
                    {
                        // Thrown only to reach the catch below, so a failed reply and a ping
                        // exception both end as RestHostUnreachableException.
                        throw new Exception();
                    }
                }
                catch
                {
                    throw new VCenterException(ErrorCodeEnum.RestHostUnreachableException, "vCenter host can't be successfully reached");
                }
                // Reached only after a successful ping. A connect, login or thumbprint failure
                // here that is not already a VCenterException falls to the last catch and becomes
                // RestConnectionException.
                var session = VCenterRestSession.ConnectByCreds(vCenterCreds);

                return session.GetVCenterCertificateThumbprint();
            }
            catch (VCenterException)
            {
                // Lets the unreachable-host error from above, and any VCenterException raised by
                // the session, pass unchanged, so the generic catch below does not replace its
                // error code.
                throw;
            }
            catch
            {
                throw new VCenterException(ErrorCodeEnum.RestConnectionException, "vCenter connection failed");
            }
        }

        /// <summary>
        /// Get and validate the plugin API/Web service session thumbprint
        /// </summary>
        /// <param name="verifyChain">True to verify the plugin certificate, false otherwise</param>
        /// <returns>The certificate thumbprint</returns>
        /// <exception cref="VCenterException"></exception>
        public static string GetPluginCertificateThumbprint(bool verifyChain = false)
        {
            // Reads the cluster certificate from the local store and returns its formatted
            // thumbprint. Both failure paths are logged and rethrown to the caller.
            Log.Info("Acquiring cluster certificate thumbprint");

            try
            {
                // The store is created with a null argument. A missing cluster certificate becomes
                // an exception here so that the outer catch logs it with the same message format
                // as the other failures.
                var cert = new PluginCertificateStore(null).GetClusterCertificate() ??
                    throw new Exception("Failed to load cluster certificate from system");

                // Any exception from reading the thumbprint, checking the chain or formatting is
                // replaced by one "Failed to restore" exception. The outer catch logs that
                // exception and rethrows it.
                try
                {
                    var thumbprint = cert.Certificate.Thumbprint;

                    Log.Info($"Successfully acquired cluster certificate thumbprint: {thumbprint}");

                    if (verifyChain)
                    {
                        Log.Info("Verify certificate chain");

                        // A false result from Verify only logs a warning. The thumbprint is still
                        // formatted and returned, so callers that pass true still get a value when
                        // the chain check fails.
                        if (!cert.Certificate.Verify())
                        {
                            Log.Warn("Certificate chain verification failed!");
                        }
                    }

                    // The value logged above is the raw thumbprint. Callers receive the form
                    // produced by VCenterUtils.FormatThumbprint, which is the form sent to vCenter
                    // by the methods below.
                    return VCenterUtils.FormatThumbprint(thumbprint);
                }
                catch
                {
                    throw new Exception("Failed to restore cluster certificate from loaded data");
                }
            }
            catch (Exception e)
            {
                Log.Error($"Failed to acquire cluster certificate thumbprint. Error: {e.Message}");
                // A bare throw keeps the original stack trace, so callers see either the
                // missing-certificate exception or the restore-failure exception.
                throw;
            }
        }

        /// <summary>
        /// Update management interface configuration for current appliance
        /// </summary>
        /// <param name="vCenterCreds"></param>
        /// <param name="ipAddress"></param>
        /// <exception cref="Exception"></exception>
        public static VCenterApplianceInfo UpdateApplianceManagementInterface(VCenterConfiguration vCenterCreds, string ipAddress)
        {
            // Pushes this appliance's current IP, web console thumbprint and name to its entry in
            // the plugin on vCenter and returns what was sent.
            Log.Info($"Update management interface configuration for current appliance");

            if (vCenterCreds == null)
            {
                throw new ArgumentException("No vCenter settings provided", nameof(vCenterCreds));
            }

            // This method takes the VCenterConfiguration form of credentials (Host and
            // Authentication). The session is opened before the local interface is read, so an
            // unreachable vCenter fails before a missing local configuration does.
            var session = VCenterApiSession.ConnectByCreds(
                vCenterCreds.Host,
                vCenterCreds.Authentication.User,
                vCenterCreds.Authentication.Pwd);

            var managementInterface = ApplianceUtils.GetApplianceManagementInterface();

            if (managementInterface == null)
            {
                throw new Exception($"No configuration of management interface available");
            }

            var applianceInfo = new VCenterApplianceInfo
            {
                Ip = ipAddress ?? managementInterface.Ip.ToString(),
                CertThumbprint = ApplianceUtils.GetApplianceWebConsoleCertificateThumbprint(),
                Name = ApplianceUtils.GetApplianceName()
            };

            Log.Info(
                $"Current configuration of management interface: " +
                $"[ip:'{applianceInfo.Ip}', cert_thumb:'{applianceInfo.CertThumbprint}', " +
                $"appliance_name:'{applianceInfo.Name}' ]");

            // The entry is found by this appliance's UID under the plugin whose id is
            // ApplicationInfoService.ApplicationUID. applianceInfo is passed by ref, so the object
            // returned is whatever UpdateAppliance left in the variable.
            new VCenterExtensionUtils(session).UpdateAppliance(
                ApplicationInfoService.ApplicationUID,
                new VCenterApplianceBindSettings
                {
                    Uid = ApplianceUtils.GetApplianceUid()
                }, ref applianceInfo);

            return applianceInfo;
        }

        /// <summary>
        /// Update the current appliance name with configured one
        /// </summary>
        /// <param name="vCenterCreds"></param>
        /// <exception cref="Exception"></exception>
        public static string UpdateApplianceName(VCenterConfiguration vCenterCreds)
        {
            // Throws ArgumentNullException here, where UpdateApplianceManagementInterface throws
            // ArgumentException for the same null input.
            if (vCenterCreds == null)
            {
                throw new ArgumentNullException(nameof(vCenterCreds), "No vCenter settings provided");
            }

            var session = VCenterApiSession.ConnectByCreds(
                vCenterCreds.Host,
                vCenterCreds.Authentication.User,
                vCenterCreds.Authentication.Pwd);

            var applianceName = ApplianceUtils.GetApplianceName();
            // Only Name is filled in on the info object passed with this appliance's UID.
            var applianceInfo = new VCenterApplianceInfo
            {
                Name = applianceName,
            };
            // A false result from UpdateAppliance returns null, so callers can tell a refused
            // update from a successful one, which returns the name. Exceptions from the session or
            // the update are not caught here.
            if (!new VCenterExtensionUtils(session).UpdateAppliance(
                ApplicationInfoService.ApplicationUID,
                new VCenterApplianceBindSettings
                {
                    Uid = ApplianceUtils.GetApplianceUid()
                }, ref applianceInfo))
            {
                return null;
            }

            return applianceName;
        }


        /// <summary>
        /// Binds current appliance to the MiveRel plugin ones
        /// </summary>
        /// <param name="vCenterCreds"></param>
        /// <param name="pluginSettings"></param>
        /// <param name="progress"></param>
        /// <param name="storage"></param>
        /// <param name="cancelToken"></param>
        /// <param name="bindType"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="Exception"></exception>
        public static VCenterPluginDeployResult BindAppliance(
            VCenterCredentials vCenterCreds,
            VCenterPluginDeploySettings pluginSettings,
            IOperationProgress progress,
            IPersistStorage storage,
            CancellationToken cancelToken,
            ApplianceBindType bindType = ApplianceBindType.Normal)
        {
            // Declared before the try so that the unbind action registered below refers to the
            // same settings object that was passed to BindAppliance.
            VCenterApplianceBindSettings bindSettings = null;

            if (pluginSettings == null)
            {
                throw new ArgumentNullException(nameof(pluginSettings), "No plugin settings provided");
            }

            if (vCenterCreds == null)
            {
                throw new ArgumentNullException(nameof(vCenterCreds), "No vCenter settings provided");
            }

            // Progress moves through named phases. StartOperation opens each phase and Report sets
            // the percentage. Because progress is optional, every use is null-conditional and a
            // null progress simply skips reporting.
            var opProgress = progress?.StartOperation("Preparing", "Preparing for plugin installation", 60).Report(15);

            Log.Info("Connect to vCenter");
            // This path takes credentials from VCenterCredentials (Ip, Login, Password), not from
            // the Host and Authentication fields used by the configuration-based methods above.
            VCenterApiSession session = VCenterApiSession.ConnectByCreds(vCenterCreds.Ip, vCenterCreds.Login, vCenterCreds.Password);

            Log.Info("Getting vCenter info");
            // The version read here is reused unchanged when the registration info is saved at the
            // end of the method.
            var vCenterVersion = session.GetVCenterVersion(VCENTER_DEFAULT_VER);

            Log.Info($"vCenter version '{vCenterVersion}'");

            var extUtils = new VCenterExtensionUtils(session);

            Log.Info("Checking if plugin is registered");
            // Binding needs a plugin already registered under pluginSettings.Id. Without one there
            // is nothing to join, and NoPlugin is thrown before any local or vCenter change is
            // made.
            var registeredPlugin = extUtils.FindRegisteredPlugin(pluginSettings.Id);
            if (registeredPlugin == null)
            {
                Log.Error("No MiveRel plugin registered on vCenter. The new appliance can not be added");
                throw new VCenterException(ErrorCodeEnum.NoPlugin, $"Plugin with id '{pluginSettings.Id}' does not exist.");
            }
            Log.Info("Checking if multi-appliance supported");
            // Both flags must be set. A plugin that supports multiple appliances but is not in
            // multi-appliance mode is rejected too, before any change.
            if (!registeredPlugin.IsMultiApplianceSupport || !registeredPlugin.IsMultiApplianceMode)
            {
                Log.Error("Current plugin does not support multi appliance mode. The new appliance can not be added");
                throw new VCenterException(ErrorCodeEnum.OperationNotSupported, $"Installed plugin does not support multi appliance mode.");
            }

            opProgress?.Report(100);

            // Collects undo actions for the changes made inside the try block. Only the catch at
            // the end of that block runs them.
            var registration = new PluginRollbackRegistration();
            DtoPluginRegistrationInfo registeredInfo;

            try
            {
                opProgress = progress?.StartOperation("Started", "Installing plugin", 30).Report(20);

                Log.Debug($"Appliance binding type is '{Enum.GetName(bindType)}'");

                // Normal and ReconfigurePlugin always add this appliance as a new entry. Only
                // UpdateAppliance tries the existing entry first and can fall back to a new bind.
                var bindAsNew = bindType == ApplianceBindType.Normal || bindType == ApplianceBindType.ReconfigurePlugin;

                if (!bindAsNew)
                {
                    #region Binding with plugin on vCenter
                    try
                    {
                        opProgress?.Report(40);

                        Log.Info($"Updating the exiting appliance '{pluginSettings.ApplianceUid}' on vCenter '{vCenterCreds.Ip}'...");
                        var existingAppliance = new VCenterApplianceInfo
                        {
                            Version = pluginSettings.Version,
                            Url = pluginSettings.ApplianceUrl,
                            Uid = pluginSettings.ApplianceUid,
                            State = ApplianceState.READY,
                            Name = pluginSettings.ApplianceName,
                            CertThumbprint = pluginSettings.ApplianceCertThumbprint,
                            Ip = new Uri(pluginSettings.ApplianceUrl).Host,
                        };
                        // This update registers no undo action. A later rollback reverts only the
                        // steps registered after it.
                        extUtils.UpdateAppliance(pluginSettings.Id,
                            new VCenterApplianceBindSettings 
                            {
                                Uid = pluginSettings.ApplianceUid
                            }, ref existingAppliance);

                        Log.Info($"Appliance '{pluginSettings.ApplianceUid}' has been updated on vCenter '{vCenterCreds.Ip}'");
                    }
                    catch (VCenterException e)
                    {
                        Log.Warn($"Failed to update appliance '{pluginSettings.ApplianceUid}' on vCenter '{vCenterCreds.Ip}'. " +
                                 $"Error ('{e.Message}')");

                        // Only a missing appliance switches to a new bind. Any other vCenter error
                        // is rethrown, reaches the outer catch, and is wrapped again there.
                        if (e.ErrorCode == ErrorCodeEnum.NoAppliance)
                        {
                            Log.Warn($"Appliance '{pluginSettings.ApplianceUid}' not found on vCenter '{vCenterCreds.Ip}'. " +
                                     $"Let's try to bind appliance as the new one");
                            bindAsNew = true;
                        }
                        else
                        {
                            throw;
                        }   
                    }

                    #endregion Binding with plugin on vCenter
                }

                if (bindAsNew)
                {
                    bindSettings = new VCenterApplianceBindSettings
                    {
                        AdminEmail = pluginSettings.AdminEmail,
                        Company = pluginSettings.Company,
                        Description = pluginSettings.Description,
                        Summary = pluginSettings.Summary,
                        Name = pluginSettings.ApplianceName,
                        Version = pluginSettings.Version,
                        Url = pluginSettings.ApplianceUrl,
                        Uid = pluginSettings.ApplianceUid,
                        CertThumbprint = pluginSettings.ApplianceCertThumbprint,
                    };

                    // The unbind action is registered only after BindAppliance returns. If the
                    // bind itself throws, no undo for it is queued.
                    extUtils.BindAppliance(pluginSettings.Id, bindSettings);
                    registration.Register(() => { extUtils.UnbindAppliance(pluginSettings.Id, bindSettings); });
                }

                opProgress?.Report(70);

                // This store is used only by the branch that copies cluster configuration from the
                // master.
                var multiappCertStore = new PluginCertificateStore(null);

                // ReconfigurePlugin makes this appliance the source of the cluster. It generates a
                // new cluster certificate, sets up keepalived with false as the third argument,
                // and points the extension at the new thumbprint. Every other bind type copies the
                // cluster configuration from the current master instead.
                if (bindType == ApplianceBindType.ReconfigurePlugin)
                {
                    Log.Debug("Plugin re-configuration ...");

                    #region Reconfigure the plugin

                    // Generate the MiveRel Cluster Certificate
                    MultiapplianceUtils.GenerateClusterCertificate(
                        pluginSettings.PluginIp);

                    // Looks up the local adapter that carries the appliance URL's host. When no
                    // adapter matches, ?.Name gives null, and null is passed on to the cluster
                    // service options.
                    var networkAdapter = ApplianceUtils.GetInterfaceAdapter(
                        new Uri(pluginSettings.ApplianceUrl).Host)?.Name;

                    // Setup master keepalived service configuration
                    MultiapplianceUtils.ChangeClusterServiceOptions(pluginSettings.PluginIp, networkAdapter, false);

                    // From now the general cluster service for plugin port is disabled.
                    MultiapplianceUtils.ChangeClusterNginxOptions(pluginSettings.PluginIp, true);
                    // A single reset action stands for both the keepalived change and the Nginx
                    // change above. It is registered only after both calls have returned.
                    registration.Register(() => { MultiapplianceUtils.ResetClusterServiceToDefaults(); });

                    // The thumbprint is read after the new certificate has been generated, with
                    // the chain check enabled. It is written back into pluginSettings so it is
                    // both sent in UpdateExtension and saved with the registration info.
                    pluginSettings.PluginCertThumbprint = GetPluginCertificateThumbprint(true);
                    Log.Info("The new plugin certificate is '" + pluginSettings.PluginCertThumbprint + "'");

                    // Only Id and CertThumbprint are set on the extension settings passed to
                    // vCenter here.
                    extUtils.UpdateExtension(new VCenterExtensionDeploySettings()
                    {
                        Id = pluginSettings.Id,
                        CertThumbprint = pluginSettings.PluginCertThumbprint
                    });

                    Log.Info("Plugin has been updated with new certificated thumbprint '" + pluginSettings.PluginCertThumbprint + "'");
                    
                    #endregion Reconfigure the plugin
                }
                else
                {
                    #region Bind to exiting plugin

                    // Same adapter lookup as in the reconfigure branch; null is passed on when no
                    // local adapter carries the appliance URL's host.
                    var networkAdapter = ApplianceUtils.GetInterfaceAdapter(
                        new Uri(pluginSettings.ApplianceUrl).Host)?.Name;

                    // Update the MiveRel Cluster Certificate and configuration upon host from master one
                    MultiapplianceUtils.UpdateClusterConfigurationFromMaster(
                        multiappCertStore,
                        pluginSettings.PluginIp,
                        networkAdapter);

                    // Read after the certificate has been copied from the master, without the
                    // chain check. It is stored in pluginSettings so the saved registration
                    // carries the cluster thumbprint.
                    pluginSettings.PluginCertThumbprint = GetPluginCertificateThumbprint();
                    
                    // Called with true as the second argument, as in the reconfigure branch. The
                    // deploy path passes false for the same option.
                    MultiapplianceUtils.ChangeClusterNginxOptions(pluginSettings.PluginIp, true);
                    registration.Register(() => { MultiapplianceUtils.ResetClusterServiceToDefaults(); });

                    #endregion Bind to exiting plugin
                }

                opProgress?.Report(100);
            }
            catch (Exception e)
            {
                // Every failure in the try block ends here, including a VCenterException rethrown
                // from the update fallback. Registered undo actions run newest first, and the
                // error is wrapped in a new VCenterException that keeps only the message.
                Log.Error("Failed to prepare appliance. Error ('" + e.Message + "')");

                Log.Warn("Rolling back the appliance modifications");
                registration.Rollback();
                throw new VCenterException("Plugin installation failed. Error ('" + e.Message + "')");
            }

            // No rollback exists from this point on. A failure while saving only logs a warning
            // and does not undo the binding.
            progress?.StartOperation("Finalizing", "Finalizing installation", 5).Report(50);

            Log.Info("Saving information about the plugin installed");
            // Both mappings read pluginSettings, which now holds the thumbprint set above. The
            // vCenter fields are then filled in by hand from the credentials and the session.
            registeredInfo = Mappers.Mapping.Mapper.Map<DtoPluginRegistrationInfo>(pluginSettings);
            registeredInfo.Appliance = Mappers.Mapping.Mapper.Map<DtoPluginApplianceRegistrationInfo>(pluginSettings);

            // The vCenter login and password from the credentials are stored with the registration
            // info, next to the IP and thumbprint.
            registeredInfo.VCenterIP = vCenterCreds.Ip;
            registeredInfo.VCenterLogin = vCenterCreds.Login;
            registeredInfo.VCenterPassword = vCenterCreds.Password;
            registeredInfo.VCenterThumbprint = vCenterCreds.Thumbprint;
            registeredInfo.VCenterVersion = vCenterVersion;
            // TryGetVCenterGuid uses the same session that was opened at the start of the method.
            registeredInfo.VCenterGUID = session.TryGetVCenterGuid();
            registeredInfo.VsaVersion = ApplianceUtils.GetApplianceServiceVersion();
            // PatchVCenterHostConfiguration receives the fully filled registration info just
            // before it is saved.
            VCenterHostResolver.PatchVCenterHostConfiguration(registeredInfo);

            // A false result from Save is logged and otherwise ignored. The method still returns
            // the mapped result as a success.
            if (!VCenterRegistrationRepository.Save(registeredInfo, storage))
            {
                Log.Warn("Failed to save plugin setup data to local storage");
            }

            var extendedResult = Mappers.Mapping.Mapper.Map<VCenterPluginDeployResult>(registeredInfo);

            Log.Info("Plugin successfully installed");

            return extendedResult;
        }


        /// <summary>
        /// Remove MiveRel plugin from vCenter
        /// </summary>
        /// <param name="vCenterCreds"></param>
        /// <param name="pluginId"></param>
        /// <param name="progress"></param>
        /// <param name="storage"></param>
        /// <param name="cancelToken"></param>
        /// <exception cref="ArgumentNullException"></exception>
        public static void RemovePlugin(
            VCenterCredentials vCenterCreds,
            string pluginId,
            IOperationProgress progress,
            IPersistStorage storage,
            CancellationToken cancelToken)
        {
            // An empty id is rejected with ArgumentNullException, the same as null.
            if (string.IsNullOrEmpty(pluginId))
            {
                throw new ArgumentNullException(nameof(pluginId), "No plugin id provided");
            }

            if (vCenterCreds == null)
            {
                throw new ArgumentNullException(nameof(vCenterCreds), "No vCenter settings provided");
            }

            var opProgress = progress?.StartOperation("Preparing", "Preparing for plugin appliance removing", 60).Report(15);

            Log.Info("Connect to vCenter");
            var extensionUtils = new VCenterExtensionUtils(
                VCenterApiSession.ConnectByCreds(vCenterCreds.Ip, vCenterCreds.Login, vCenterCreds.Password));

            Log.Info("Checking if no plugin registered");
            // When the plugin is not registered, unregistering is skipped, but the stored data and
            // the cluster service are still reset below. The same call therefore also cleans up
            // locally after a plugin that was removed elsewhere.
            if (extensionUtils.CheckIfPluginRegistered(pluginId))
            {
                opProgress?.Report(100);

                opProgress = progress?.StartOperation("Started", "Uninstalling plugin ...", 80).Report(20);

                Log.Warn("Uninstalling plugin '" + pluginId + "' from vCenter " + vCenterCreds.Ip);

                opProgress?.Report(50);

                // Removes the extension under the caller's pluginId, which is the same id that was
                // checked just above.
                extensionUtils.UnregisterExtension(pluginId);

                opProgress?.Report(100);
                progress?.StartOperation("Finalizing", "Finalizing uninstallation", 5).Report(50);
            }
            else
            {
                Log.Warn($"Plugin with id '{pluginId}' not registered in vCenter '{vCenterCreds.Ip}'");
            }

            // A failure to remove the stored data is only logged, and the cluster reset below
            // still runs.
            if (!VCenterRegistrationRepository.Remove(storage))
            {
                Log?.Warn("[UnInstall] Failed to remove plugin setup data from DB.");
            }

            // Revert/reset configs made during plugin binding (keepalived service - full reset, nginx - partially)
            try
            {
                // A reset failure is rethrown as VCenterException with OperationNotSupported and
                // the original message. This happens after the vCenter and storage steps have
                // already taken effect.
                MultiapplianceUtils.ResetClusterServiceToDefaults();
            }
            catch (Exception e)
            {
                Log?.Warn("[UnInstall] Failed to revert to defaults keepalived service.");
                throw new VCenterException(
                    ErrorCodeEnum.OperationNotSupported,
                    $"Failed to revert to defaults keepalived service. Error('{e.Message}')");
            }

            Log?.Info("[UnInstall][Finished] Plugin uninstall finished");
        }

        /// <summary>
        /// Removes provided appliances from given vCenter
        /// You can't remove master appliance using this function. In such a case ClusterServiceMovingException will 
        /// be returned. The proper way to resignic appliance as master one is:
        /// First, remove old master andapplianc
        /// Second remove new one appliance and add it back
        /// </summary>
        /// <param name="vCenterCreds"></param>
        /// <param name="unbindAppliances"></param>
        /// <param name="progress"></param>
        /// <param name="cancelToken"></param>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="VCenterException"></exception>
        public static void RemoveAppliances(
            VCenterCredentials vCenterCreds,
            IReadOnlyList<VCenterApplianceBindSettings> unbindAppliances,
            IOperationProgress progress,
            IPersistStorage storage,
            CancellationToken cancelToken)
        {
            // An empty list passes this check. In multi-appliance mode it matches nothing, and the
            // single-appliance path reads its first element.
            if (unbindAppliances == null)
            {
                throw new ArgumentNullException(nameof(unbindAppliances), "No appliances provided");
            }

            if (vCenterCreds == null)
            {
                throw new ArgumentNullException(nameof(vCenterCreds), "No vCenter settings provided");
            }

            var opProgress = progress?.StartOperation("Preparing", "Preparing for plugin appliance removing", 60).Report(15);

            Log.Info("Connect to vCenter");
            var extensionUtils = new VCenterExtensionUtils(
                VCenterApiSession.ConnectByCreds(vCenterCreds.Ip, vCenterCreds.Login, vCenterCreds.Password));

            Log.Info("Checking if MiveRel plugin is registered on vCenter '" + vCenterCreds.Ip + "'");

            // The plugin is always looked up by ApplicationInfoService.ApplicationUID, and every
            // unbind below uses that id too. No id comes from the caller.
            var registeredInfo = extensionUtils.FindRegisteredPlugin(ApplicationInfoService.ApplicationUID);

            if (registeredInfo == null)
            {
                throw new VCenterException(ErrorCodeEnum.NoAppliance, $"Plugin with id '{ApplicationInfoService.ApplicationUID}' not found");
            }
            // Both the registered list and the requested list are logged before any change, so the
            // log shows what was asked for next to what existed.
            Log.Info($"Appliances installed on vCenter '{vCenterCreds.Ip}' #'{registeredInfo.Appliances?.Length ?? 0}' : {Environment.NewLine}{registeredInfo.Appliances.ToLogMessage()}");
            Log.Info($"Appliances configured to remove #'{unbindAppliances.Count}' : {Environment.NewLine}{unbindAppliances.ToLogMessage()}");

            Log.Info("Checking if multi-appliance is supported");

            // Single mode applies when either flag is missing. In that case the whole extension is
            // unregistered, whichever appliances were listed.
            var singleVsaMode = !registeredInfo.IsMultiApplianceSupport ||
                                !registeredInfo.IsMultiApplianceMode;

            opProgress?.Report(40);

            // fullRemoval unregisters the whole extension. removeLocalAppliance clears this
            // appliance's own configuration. masterAppliance, when set, is handled after all the
            // other nodes.
            var fullRemoval = false;
            var removeLocalAppliance = false;
            VCenterApplianceBindSettings masterAppliance = null;
            List<VCenterApplianceBindSettings> remoteAppliances = null;

            if (!singleVsaMode)
            {
                if (registeredInfo.Appliances == null || registeredInfo.Appliances.Length == 0)
                {
                    throw new VCenterException(ErrorCodeEnum.NoAppliance,
                        $"Plugin with id '{ApplicationInfoService.ApplicationUID}' has no installed appliances");
                }

                // The join keeps only requested appliances that vCenter knows, in vCenter's order,
                // and copies the registered IP into the caller's objects. For example, registered
                // A, B, C and requested B, D gives [B] carrying vCenter's IP for B. A repeated
                // requested Uid gives one entry per repeat.
                remoteAppliances = registeredInfo.Appliances
                    .Join(unbindAppliances, e => e.Uid, d => d.Uid, (e, d) => new { e, d })
                    .Select(t =>
                    {
                        t.d.Ip = t.e.Ip;
                        return t.d;
                    })
                    .ToList();

                // Unknown UIDs are only logged and then skipped. The count comparison serves only
                // to trigger this logging.
                if (remoteAppliances.Count != unbindAppliances.Count)
                {
                    foreach (var appliance in unbindAppliances
                        .Where(e => registeredInfo.Appliances.All(d => d.Uid != e.Uid))
                    )
                    {
                        Log.Warn($"Appliance '{appliance.Uid}' not installed in plugin '{ApplicationInfoService.ApplicationUID}' " +
                            $"thus it can't be uninstalled. Appliance will be ignored");
                    }
                }

                // When the match count equals the number registered, for example all of A, B, C
                // requested, the extension itself is unregistered instead of removing entries one
                // by one.
                if (remoteAppliances.Count == registeredInfo.Appliances.Length)
                {
                    Log.Info($"All of installed appliances selected to be uninstalled");
                    fullRemoval = true;
                }

                Log.Info($"Detecting the master appliance ...");
                // The master is asked for through the plugin IP. If it cannot be found,
                // masterAppliance stays null and the master, if it was requested, is removed like
                // any other node.
                var masterApplianceInfo = MultiapplianceUtils.TryGetClusterApplianceInfo(registeredInfo.PluginIp);
                if (masterApplianceInfo != null)
                {
                    Log.Info($"Master appliance is [uid:'{masterApplianceInfo?.Uid}', name:'{masterApplianceInfo?.Name}']");

                    // Detect master appliance
                    masterAppliance = remoteAppliances.FirstOrDefault(t =>
                        t.Uid == masterApplianceInfo?.Uid);

                    if (masterAppliance != null)
                    {
                        remoteAppliances.Remove(masterAppliance);

                        var currAppUid = ApplianceUtils.GetApplianceUid();
                        // If the local UID cannot be read, only a warning is logged.
                        // removeLocalAppliance stays false, and the master is later removed as a
                        // remote node by its IP.
                        if (!string.IsNullOrEmpty(currAppUid))
                        {
                            // Detect current local appliance UID is master appliance UID
                            if (masterAppliance.Uid == currAppUid)
                            {
                                removeLocalAppliance = true;
                            }
                        }
                        else
                        {
                            Log.Warn($"Failed getting current appliance UID.");
                        }
                    }
                    // vCenter plugin registered data is invalid 
                    else
                    {
                        masterApplianceInfo = null;
                    }
                }
                else
                {
                    Log.Error($"Failed detecting master appliance.");
                }
            }
            else
            {
                // In single mode nothing is unbound entry by entry. The list stays empty and
                // fullRemoval unregisters the extension.
                remoteAppliances = new List<VCenterApplianceBindSettings> ();
                Log.Warn($"Installed plugin does not support multiple appliances " +
                         $"thus plugin itself will be removed from vCenter");

                fullRemoval = true;

                var localVsaInf = ApplianceUtils.GetApplianceManagementInterface(); 
                if (localVsaInf?.Ip != null)
                {
                    if (unbindAppliances[0].Ip == localVsaInf?.Ip.ToString())
                    {
                        Log.Info($"Current appliance is installed as plugin on vCenter '{vCenterCreds.Ip}'");
                        removeLocalAppliance = true;
                    }
                }
            }

            opProgress?.Report(100);
            opProgress = progress?.StartOperation("Started", "Uninstalling plugin", 80).Report(20);

            // vCenter is changed before any node. A full removal unregisters the extension, which
            // needs no per-entry unbinding. Otherwise only the non-master entries are unbound
            // here, and the master's entry waits until the other nodes are gone.
            if (fullRemoval)
            {
                Log.Warn($"Uninstalling plugin '{ApplicationInfoService.ApplicationUID}' from vCenter '{vCenterCreds.Ip}'");
                extensionUtils.UnregisterExtension(ApplicationInfoService.ApplicationUID);
            }
            else if (remoteAppliances.Count > 0)
            {
                Log.Warn("Remove appliances from vCenter '" + vCenterCreds.Ip + "'");
                extensionUtils.UnbindAppliances(ApplicationInfoService.ApplicationUID, remoteAppliances);
            }

            if (!singleVsaMode)
            {
                // Node-level cleanup of the non-master appliances, using the IPs copied from
                // vCenter during the join.
                if (remoteAppliances.Count > 0)
                {
                    // Remove appliance node if it is independent from removing master appliance
                    MultiapplianceUtils.RemoveRemoteAppliances(
                        remoteAppliances.Select(t => t.Ip).ToList()
                    );
                }

                opProgress?.Report(60);

                if (masterAppliance != null)
                {
                    // remove master appliance node in the last action otherwise remaining nodes will lost
                    // connection to plugin service IP (management one)     
                    if (!fullRemoval)
                    {
                        // With full removal the master's entry went with the extension, so it is
                        // unbound on its own only in a partial removal.
                        Log.Info($"Remove 'MASTER' appliance '{masterAppliance.Name}' from vCenter '{vCenterCreds.Ip}'");                        
                        extensionUtils.UnbindAppliance(ApplicationInfoService.ApplicationUID, masterAppliance);
                    }

                    // If this appliance is the master, it clears its own configuration. Otherwise
                    // the master is removed as a remote node by its IP.
                    if (removeLocalAppliance)
                    {
                        RemoveLocalAppliance(storage);
                    }
                    else
                    {
                        // Remove master appliance fully if remaining nodes available
                        MultiapplianceUtils.RemoveRemoteAppliance(masterAppliance.Ip);
                    }
                }
            }
            else
            {
                // Single mode: the one listed appliance is cleaned up locally when it is this
                // appliance, and otherwise remotely by the caller-supplied Ip.
                if (removeLocalAppliance)
                {
                    RemoveLocalAppliance(storage);
                }
                else
                {
                    MultiapplianceUtils.RemoveRemoteAppliance(unbindAppliances[0].Ip);
                }
            }

            // Only a partial removal that took out the master leaves other nodes that must take
            // over the plugin IP. One ping with a 20-second timeout (20000 ms) checks whether that
            // has happened.
            if (masterAppliance != null && !fullRemoval)
            {
                // Check if plugin IP seized by last acquired appliance in the routing
                Log.Info($"Waiting for the plugin IP to be migrated to one of installed appliances ...");
                if (new Ping().Send(
                        registeredInfo.PluginIp, 
                        (int)TimeSpan.FromSeconds(20).TotalMilliseconds).Status != IPStatus.Success)
                {
                    // An unreachable plugin IP is only a warning. The method still reports
                    // progress and finishes without throwing.
                    Log.Warn($"*** Plugin IP is unreachable within expected period of time :(" +
                             $" Some unexpected happened during the plugin IP migration");
                }
                else
                {
                    Log.Info($"Plugin IP became available!");
                    // Logs which appliance now answers as master. A null result is accepted
                    // without a message.
                    var masterApplianceInfo = MultiapplianceUtils.TryGetClusterApplianceInfo(registeredInfo.PluginIp);
                    if (masterApplianceInfo != null)
                    {
                        Log.Warn($"+++ Plugin IP is available from the new master appliance '{masterApplianceInfo.Name}'");
                    }
                }                
            }

            opProgress?.Report(100);
            progress?.StartOperation("Finalizing", "Finalizing uninstall", 5).Report(50);

            Log?.Info("[UnInstall][Finished] Plugin uninstall finished");
        }

        /// <summary>
        /// Clears this appliance's plugin role: the stored configuration, its vCenter sessions and
        /// its place in the cluster routing. Exceptions are caught and logged as a warning, so
        /// callers get no error from these steps.
        /// </summary>
        public static void RemoveLocalAppliance(IPersistStorage storage)
        {
            Log?.Info($"Removing local appliance");

            try
            {
                var configProvider = new VCenterPluginConfigurationProvider(storage);
                var cfgInfo = configProvider.GetConfiguration();
                // No stored configuration means this appliance is not installed as a plugin. The
                // method then returns without touching sessions or cluster settings.
                if (cfgInfo == null)
                {
                    Log?.Warn("Current Appliance is not installed as plugin in any of vCenters.");
                    return;
                }

                // A false result from RemoveConfiguration is only logged, and session revocation
                // and routing removal still run.
                if (!configProvider.RemoveConfiguration())
                {
                    Log?.Warn("[UnInstall] Failed to remove plugin setup data from DB.");
                }

                // Revoke sessions all internal and external sessions since appliance will start use new configuration
                ApplianceUtils.RevokeVCenterSessions();

                Log?.Info("Take out the current appliance from the plugin cluster routing");
                // The Nginx options are removed before the cluster service is disabled. A throw
                // from either call is caught below.
                MultiapplianceUtils.TryRemoveClusterNginxOptions();
                MultiapplianceUtils.TryDisableClusterService();

                Log?.Info("Local appliance has been unbound");
            }
            catch (Exception e)
            {
                Log?.Warn("Failed to unbind appliance. Error ('" + e.Message + "')");
            }
        }

        /// <summary>
        /// Performs plugin & VSA deploy on vCenter
        /// </summary>
        /// <param name="vCenterCreds"></param>
        /// <param name="pluginSettings"></param>
        /// <param name="progress"></param>
        /// <param name="storage"></param>
        /// <param name="cancelToken"></param>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="Exception"></exception>
        public static VCenterPluginDeployResult DeployPlugin(
            VCenterCredentials vCenterCreds,
            VCenterPluginDeploySettings pluginSettings,
            IOperationProgress progress,
            IPersistStorage storage,
            CancellationToken cancelToken,
            bool reDeploy = false)
        {
            // Registers the plugin on vCenter with this appliance behind it. When multi-appliance
            // mode is supported, it first sets up the cluster certificate, keepalived and Nginx
            // for the plugin IP.
            Log.Info($"++ Plugin deploying [redeploy:'{reDeploy}'] ...");

            if (pluginSettings == null)
            {
                throw new ArgumentNullException(nameof(pluginSettings), "No plugin settings provided");
            }

            if (vCenterCreds == null)
            {
                throw new ArgumentNullException(nameof(vCenterCreds), "No vCenter settings provided");
            }

            // The plugin IP must be a literal address that IPAddress.TryParse accepts, either IPv4
            // or IPv6. A host name such as "plugin.local" is rejected before any connection is
            // made.
            if (string.IsNullOrEmpty(pluginSettings.PluginIp))
            {
                throw new Exception("No plugin IP provided '" + pluginSettings.PluginIp + "'");
            }

            if (!IPAddress.TryParse(pluginSettings.PluginIp, out _))
            {
                throw new Exception("No valid plugin IP provided '" + pluginSettings.PluginIp + "'");
            }

            Log.Info($"(-->) Plugin settings passed:{Environment.NewLine}{Newtonsoft.Json.JsonConvert.SerializeObject(pluginSettings, Newtonsoft.Json.Formatting.Indented)}");

            var opProgress = progress?.StartOperation("Preparing", "Preparing for plugin installation", 60).Report(15);

            // Connect to vCenter (check endpoint reachability)
            var session = VCenterApiSession.ConnectByCreds(vCenterCreds.Ip, vCenterCreds.Login, vCenterCreds.Password);
            var extensionUtils = new VCenterExtensionUtils(session);

            Log.Info($"Checking if plugin registered on vCenter '{vCenterCreds.Ip}'");
            // An existing registration blocks the deploy unless reDeploy is set. With reDeploy,
            // the old extension is unregistered first, and a failed removal is reported as
            // PluginAlreadyRegistered.
            if (extensionUtils.CheckIfPluginRegistered(pluginSettings.Id))
            {
                if (reDeploy) //Remove plugin for re-deploy mode
                {
                    opProgress?.Report(20);
                    try
                    {
                        Log.Info($"Removing previous plugin from vCenter '{vCenterCreds.Ip}'");
                        extensionUtils.UnregisterExtension(ApplicationInfoService.ApplicationUID);
                        Log.Info($"Plugin has been removed from vCenter '{vCenterCreds.Ip}'");
                    }
                    catch (Exception e)
                    {
                        Log.Warn($"Failed to remove previous plugin from vCenter '{vCenterCreds.Ip}'. " +
                            $"Error ('{e.Message}')");

                        throw new VCenterException(
                            ErrorCodeEnum.PluginAlreadyRegistered,
                            "Plugin with id '" + pluginSettings.Id + "' already exists");
                    }
                }
                else
                {
                    throw new VCenterException(
                        ErrorCodeEnum.PluginAlreadyRegistered,
                        "Plugin with id '" + pluginSettings.Id + "' already exists");
                }
            }

            //Check multi-appliance mode
            var hasMultiApplianceSupport = extensionUtils.CheckIfMultiapplianceSupported();

            opProgress?.Report(40);

            // The support flag read just above decides both the local cluster setup and whether
            // the catch below runs the rollback.
            var registration = new PluginRollbackRegistration();
            try
            {
                Log.Info("Prepare current appliance to be installed as plugin...");

                if (hasMultiApplianceSupport)
                {
                    Log.Info("Multi-appliance feature is supported");
                    var pluginIp = pluginSettings.PluginIp;

                    // Generate the MiveRel Cluster Certificate
                    Log.Info("Tune up the MiveRel plugin cluster");
                    // The certificate is generated and its thumbprint read, with the chain check,
                    // before keepalived is reconfigured. PluginCertThumbprint is therefore already
                    // set when pluginSettings is mapped into regSettings.
                    MultiapplianceUtils.GenerateClusterCertificate(pluginIp);
                    pluginSettings.PluginCertThumbprint = GetPluginCertificateThumbprint(true);

                    opProgress?.Report(60);

                    Log.Info("Generating the keepalived configuration");

                    var networkAdapter = ApplianceUtils.GetInterfaceAdapter(
                        new Uri(pluginSettings.ApplianceUrl).Host)?.Name;

                    // Passes true as the third argument, where the reconfigure bind passes false.
                    // The reset is registered right after, and it is the only undo action on this
                    // path.
                    MultiapplianceUtils.ChangeClusterServiceOptions(pluginIp, networkAdapter, true);
                    registration.Register(() => { MultiapplianceUtils.ResetClusterServiceToDefaults(); });

                    opProgress?.Report(70);

                    Log.Info($"Waiting for plugin IP '{pluginIp}' became available ...");
                    // Two pings of 10 seconds each give the plugin IP up to about 20 seconds to
                    // come up after the keepalived change. A failed first ping followed by a
                    // successful second one continues normally. Two failures throw, which triggers
                    // the rollback.
                    var pingTimeout = TimeSpan.FromSeconds(10);
                    var ipStatus = new Ping().Send(pluginIp, (int)pingTimeout.TotalMilliseconds).Status;
                    if (ipStatus != IPStatus.Success)
                    {
                        Log.Warn($"No plugin IP '{pluginIp}' available during '{pingTimeout.TotalSeconds}' sec. " +
                            $"Status '{ipStatus}'");

                        opProgress?.Report(75);

                        ipStatus = new Ping().Send(pluginIp, (int)pingTimeout.TotalMilliseconds).Status;
                        if (ipStatus != IPStatus.Success)
                        {
                            Log.Error($"No plugin IP '{pluginIp}' available during '{pingTimeout.TotalSeconds * 2}' sec. " +
                                $"Status '{ipStatus}'");
                            throw new Exception($"Plugin IP '{pluginIp}' is unavailable after the keepalived service restarted.");
                        }
                    }
                    Log.Info($"Plugin IP '{pluginIp}' is available");

                    opProgress?.Report(85);

                    Log.Info("Generating the Nginx service configuration for plugin interface");
                    // Nginx is changed only after the plugin IP answers. No separate undo action
                    // is registered for this step.
                    MultiapplianceUtils.ChangeClusterNginxOptions(pluginIp, false);

                    Log.Info("Prepare current appliance to be installed as plugin...");
                }
                else
                {
                    Log.Warn("Multi-appliance feature is not supported");
                }

                opProgress?.Report(100);

                Log.Info("Appliance has been prepared for plugin installation");

                // The mapping runs after PluginCertThumbprint was set above, so the deploy
                // settings see the new value when multi-appliance mode is supported.
                var regSettings = Mappers.Mapping.Mapper.Map<VCenterExtensionDeploySettings>(pluginSettings);
                // Only in multi-appliance mode is this appliance listed as the first and only
                // member of the new extension.
                if (hasMultiApplianceSupport)
                {
                    // Now plugin should be accessible (with new SSL cert) from the new IP address
                    regSettings.Appliances = new[] { Mappers.Mapping.Mapper.Map<VCenterApplianceBindSettings>(pluginSettings) };
                }

                opProgress = progress?.StartOperation("Started", "Installing plugin", 30).Report(20);

                // Perform a plugin registration/binding
                extensionUtils.RegisterExtension(ref regSettings);

                opProgress?.Report(100);
            }
            catch (Exception e)
            {
                Log.Error("Failed to prepare appliance. Error ('" + e.Message + "')");

                // Rollback runs only with multi-appliance support, the only path that registers
                // undo actions. A failed registration in single mode has nothing local to revert.
                if (hasMultiApplianceSupport)
                {
                    Log.Warn("Rolling back the appliance modifications");
                    registration.Rollback();
                }

                throw new VCenterException("Plugin installation failed. Error ('" + e.Message + "')");
            }

            // No rollback exists from this point on. The registration on vCenter stays in place
            // even if the local save below fails.
            progress?.StartOperation("Finalizing", "Finalizing installation", 5).Report(50);

            Log.Info("Saving information about the plugin installed");
            var registeredInfo = Mappers.Mapping.Mapper.Map<DtoPluginRegistrationInfo>(pluginSettings);
            // Single-appliance deployments store no appliance record, only the plugin and vCenter
            // fields.
            if (hasMultiApplianceSupport)
            {
                //Single VSA appliance does not supported
                registeredInfo.Appliance = Mappers.Mapping.Mapper.Map<DtoPluginApplianceRegistrationInfo>(pluginSettings);
            }

            // Unlike the bind path, the vCenter version is read here, after registration, on the
            // same session.
            var vCenterVersion = session.GetVCenterVersion(VCENTER_DEFAULT_VER);
            Log.Info($"vCenter '{vCenterCreds.Ip}' version '{vCenterVersion}'");

            registeredInfo.VCenterIP = vCenterCreds.Ip;
            registeredInfo.VCenterLogin = vCenterCreds.Login;
            registeredInfo.VCenterPassword = vCenterCreds.Password;
            registeredInfo.VCenterThumbprint = vCenterCreds.Thumbprint;
            registeredInfo.VCenterVersion = vCenterVersion;
            registeredInfo.VCenterGUID = session.TryGetVCenterGuid();
            registeredInfo.VsaVersion = ApplianceUtils.GetApplianceServiceVersion();
            VCenterHostResolver.PatchVCenterHostConfiguration(registeredInfo);

            // A false result from Save is only logged. The method still returns the mapped
            // registration as a success.
            if (!VCenterRegistrationRepository.Save(registeredInfo, storage))
            {
                Log.Warn("Failed to save plugin setup data to local storage");
            }

            var extendedResult = Mappers.Mapping.Mapper.Map<VCenterPluginDeployResult>(registeredInfo);
            Log.Info("Plugin successfully deployed");
            Log.Info($"(<--) Plugin registered data:{Environment.NewLine}" +
                     $"{Newtonsoft.Json.JsonConvert.SerializeObject(extendedResult, Newtonsoft.Json.Formatting.Indented)}" + $"{Environment.NewLine}");

            return extendedResult;
        }
        
        /// <summary>
        /// Undo list. Actions are kept in registration order and run last-in first-out, so a later
        /// change is reverted before the changes made before it.
        /// </summary>
        private class PluginRollbackRegistration
        {
            private readonly List<Action> _actions = new List<Action>();

            /// <summary>
            /// Returns the same instance so that calls can be chained.
            /// </summary>
            public PluginRollbackRegistration Register(Action rollbackAction)
            {
                _actions.Add(rollbackAction);

                return this;
            }

            /// <summary>
            /// Each action runs in its own try, so one failing undo does not stop the rest.
            /// Failures are swallowed without logging. The list is then cleared, so a second call
            /// does nothing.
            /// </summary>
            public void Rollback()
            {
                try
                {
                    // Perform in reverse order
                    foreach (Action action in _actions.AsEnumerable().Reverse())
                    {
                        try
                        {
                            action.Invoke();
                        }
                        catch
                        {
                            // ignored
                        }
                    }

                    _actions.Clear();
                }
                catch
                {
                    // ignored
                }
            }
        }
    }
}
