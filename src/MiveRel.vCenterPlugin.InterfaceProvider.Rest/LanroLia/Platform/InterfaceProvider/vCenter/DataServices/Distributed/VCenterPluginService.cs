/*
 * Serves plugin queries and appliance change notifications by combining three sources: the stored
 * vCenter configuration, the stored plugin configuration and live lookups of the registered plugin
 * extension in vCenter. Most methods first read the vCenter configuration and stop early when it
 * is not configured. Live lookups open a session either from the caller's plugin UI headers or
 * from the stored default credentials, and every such session is disconnected in a finally block.
 * Query methods report failures through an ErrorModel out parameter built by Error. Notification
 * handlers update vCenter first and only then mirror the change into the stored appliance
 * configuration.
 */
using System;
using System.Linq;
using LanroLia.Common;
using LanroLia.Common.Data.Model.Platform;
using LanroLia.Common.InterfaceProvider.Rest.DataServices;
using LanroLia.Common.Services;
using LanroLia.Common.Storage;
using LanroLia.Platform.VMware.vCenter;
using MiveRel.vCenter.Utils;
using MiveRel.vCenter.Utils.DTO;
using MiveRel.vCenter.Utils.Models;
using MiveRel.vCenter.Utils.Sessions;
using MiveRel.vCenterPlugin.Common;
using MiveRel.vCenterPlugin.Common.Appliance;
using MiveRel.vCenterPlugin.Common.Appliance.Models;
using MiveRel.vCenterPlugin.Common.DTO;
using MiveRel.vCenterPlugin.Common.Multiappliance.Models;
using MiveRel.vCenterPlugin.Common.Plugin;
using MiveRel.vCenterPlugin.Common.Security;
using MiveRel.vCenterPlugin.InterfaceProvider.Rest.Models;

namespace LanroLia.Platform.InterfaceProvider.vCenter.DataServices.Distributed
{
    /// <summary>
    /// vCenter plugin service: the plugin registration, the appliances bound to it and the change notifications
    /// </summary>
    public class VCenterPluginService : DataServiceBase, IPluginService, IPluginNotificationService
    {
        /// <summary>
        /// Null when the platform or its persist service is missing; the same storage is handed to
        /// every configuration provider in this class.
        /// </summary>
        private readonly IPersistStorage _storage;
        /// <summary>
        /// Reused for every vCenter configuration read. The plugin configuration provider, by
        /// contrast, is created anew on each call.
        /// </summary>
        private readonly VCenterConfigurationProvider _configProvider;

        public VCenterPluginService(IPlatform platform) : base(platform)
        {
            _storage = platform?.Services.GetService<IPersistService>()?.Storage;
            _configProvider = new VCenterConfigurationProvider(_storage);
        }

        #region IPluginService implementation

        /// <summary>
        /// The same instance serves both interfaces, so notifications share storage and providers
        /// with the queries.
        /// </summary>
        public IPluginNotificationService Notify => this;

        /// <summary>
        /// Starts from the application identity with status NotInstalled, and changes the status
        /// only when a vCenter is configured.
        /// </summary>
        public PluginInfo GetPluginInfo()
        {
            var info = new PluginInfo
            {
                Id = ApplicationInfoService.ApplicationUID,
                Name = ApplicationInfoService.ApplicationName,
                Description = ApplicationInfoService.ApplicationDescription,
                Version = ApplicationInfoService.VersionFull,
                Build = ApplicationInfoService.Build,
                Type = ApplicationInfoService.PlatformType,
                Vendor = ApplicationInfoService.VendorName,
                Status = EVCenterPluginStatus.NotInstalled
            };

            var vCenter = _configProvider.GetConfiguration();
            if (!vCenter.IsConfigured)
            {
                Log.Info("Plugin is not installed on current appliance");
                return info;
            }

            // May be null. The status still becomes Installed, and only the thumbprint and URL
            // stay null.
            var plugin = new VCenterPluginConfigurationProvider(_storage).GetConfiguration();

            info.Status = EVCenterPluginStatus.Installed;
            info.VCenterIp = vCenter.Host;
            info.Thumbprint = plugin?.PluginThumbprint;
            info.VCenterPluginUrl = plugin?.PluginEndpoint;

            return info;
        }

        /// <summary>
        /// Without reqApplianceStatus only the name and UID are returned and Status stays unset, so
        /// the vCenter configuration is not read.
        /// </summary>
        public PluginApplianceInfo GetApplianceInfo(bool reqApplianceStatus, out ErrorModel error)
        {
            error = null;

            // An empty UID fails the call before anything else is read.
            var uid = ApplianceUtils.GetApplianceUid();
            if (string.IsNullOrEmpty(uid))
            {
                error = Error(ErrorModel.ErrorCodeEnum.NoAppliance, "Failed getting the appliance UID");
                return null;
            }

            var info = new PluginApplianceInfo
            {
                Name = ApplianceUtils.GetApplianceName(),
                Uid = uid
            };

            if (reqApplianceStatus)
            {
                var vCenter = _configProvider.GetConfiguration();
                if (!vCenter.IsConfigured)
                {
                    error = Error(ErrorModel.ErrorCodeEnum.NoPlugin, "Plugin is not installed on current appliance");
                    return null;
                }

                var plugin = new VCenterPluginConfigurationProvider(_storage).GetConfiguration();

                info.Status = new PluginApplianceStatus
                {
                    InstalledVCenter = new VCenterInfo
                    {
                        Host = vCenter.Host,
                        Ip = plugin?.VCenter?.Host ?? vCenter.Host,
                        Guid = vCenter.GUID,
                        Thumb = vCenter.CertThumbprint
                    }
                };
            }

            return info;
        }

        /// <summary>
        /// Uses the caller's plugin UI session, not the stored credentials, to read the extension
        /// from vCenter.
        /// </summary>
        public PluginApplianceInfo[] GetClusterAppliancesInfo(DtoPluginApiSessionInfo auth, out ErrorModel error)
        {
            error = null;

            var vCenter = _configProvider.GetConfiguration();
            if (!vCenter.IsConfigured)
            {
                error = Error(ErrorModel.ErrorCodeEnum.NoPlugin, "Plugin is not installed on current appliance");
                return null;
            }

            VCenterApiSession vims = null;
            try
            {
                // Null auth passes a pair of nulls; what GetSession does with them decides whether
                // the catch blocks run.
                vims = VCenterSessionService.Instance.GetSession((auth?.SessionId, auth?.GatewayUrl));

                var plugin = new VCenterExtensionUtils(vims).FindRegisteredPlugin(ApplicationInfoService.ApplicationUID);
                if (plugin == null)
                {
                    error = Error(ErrorModel.ErrorCodeEnum.NoPlugin,
                        $"Plugin '{ApplicationInfoService.ApplicationUID}' is not registered on vCenter '{vCenter.Host}'");
                    return null;
                }

                // One status object is built once and shared by every returned item.
                var status = new PluginApplianceStatus
                {
                    InstalledVCenter = new VCenterInfo
                    {
                        Host = vCenter.Host,
                        Ip = vims.VCenterHost,
                        Guid = vCenter.GUID,
                        Thumb = vCenter.CertThumbprint
                    }
                };

                // A plugin with a null appliance list returns an empty array with no error.
                return (plugin.Appliances ?? Array.Empty<VCenterApplianceInfo>())
                    .Select(apl => new PluginApplianceInfo
                    {
                        Name = apl.Name,
                        Uid = apl.Uid,
                        Status = status
                    })
                    .ToArray();
            }
            catch (VCenterException e)
            {
                Log.Error($"Failed getting the appliances bound to the plugin. Error ('{e.Message}')");
                error = Error(e.ErrorCode, e.Message);
            }
            catch (Exception e)
            {
                Log.Error($"Failed getting the appliances bound to the plugin. Error ('{e.Message}')");
                error = Error(ErrorModel.ErrorCodeEnum.VCenter_FailedNetworkOperation, e.Message);
            }
            finally
            {
                // Runs on every path, including the early return when the plugin is not found.
                vims?.Disconnect();
            }

            // Reached only after one of the catch blocks has set error.
            return null;
        }

        public CertificateInfo GetClusterCertificateInfo(out ErrorModel error)
        {
            error = null;

            var cert = new PluginCertificateStore().GetClusterCertificate();
            if (cert == null)
            {
                error = Error(ErrorModel.ErrorCodeEnum.NotFound, "No cluster certificate found");
                return null;
            }

            // The using declaration disposes the certificate when the method returns, after its
            // thumbprint and expiry have been read.
            using var x509 = cert.Certificate;
            return new CertificateInfo
            {
                Thumbprint = VCenterUtils.FormatThumbprint(x509.Thumbprint),
                ValidUntil = x509.NotAfter.ToUniversalTime()
            };
        }

        /// <summary>
        /// Hands out the cluster certificate and CA with their private keys. The gates run in this
        /// order: a caller thumbprint is present, the plugin is configured, both certificates
        /// exist, and a live vCenter check finds an appliance bound to the plugin with the caller's
        /// thumbprint.
        /// </summary>
        public ClusterSecurityData GetClusterSecurityData(DtoApplianceAuthentication auth, out ErrorModel error)
        {
            error = null;

            if (string.IsNullOrEmpty(auth?.Thumbprint))
            {
                error = Error(ErrorModel.ErrorCodeEnum.NOT_AUTHORIZED, "No appliance certificate passed");
                return null;
            }

            var vCenter = _configProvider.GetConfiguration();
            if (!vCenter.IsConfigured)
            {
                // Reports Busy here, where other methods report NoPlugin for the same condition.
                error = Error(ErrorModel.ErrorCodeEnum.Busy, "Plugin is not installed on current appliance");
                return null;
            }

            var store = new PluginCertificateStore();
            var cert = store.GetClusterCertificate();
            var certCA = store.GetClusterCertificateCA();
            if (cert == null || certCA == null)
            {
                error = Error(ErrorModel.ErrorCodeEnum.NotFound, "No cluster certificate found");
                return null;
            }

            VCenterApiSession session = null;
            try
            {
                // Connects with the stored default credentials; missing credentials pass null and
                // a failure lands in the catch.
                session = VCenterApiSession.ConnectByCreds(vCenter.Host, vCenter.Authentication?.User, vCenter.Authentication?.Pwd);

                var plugin = new VCenterExtensionUtils(session).FindRegisteredPlugin(ApplicationInfoService.ApplicationUID);
                // Matching ignores colons and letter case, so "AB:CD" matches "abcd". Any null
                // along the chain also gives null and leads to NOT_AUTHORIZED.
                var appliance = plugin?.Appliances?.FirstOrDefault(apl => SameThumbprint(apl.CertThumbprint, auth.Thumbprint));
                if (appliance == null)
                {
                    Log.Warn($"Appliance [ip:'{auth.Ip}', thumbprint:'{auth.Thumbprint}'] is not bound to the plugin");
                    error = Error(ErrorModel.ErrorCodeEnum.NOT_AUTHORIZED, "Appliance is not bound to the plugin");
                    return null;
                }

                Log.Info($"Cluster certificate requested by appliance '{appliance.Name}' [uid:'{appliance.Uid}', ip:'{auth.Ip}']");
            }
            catch (Exception e)
            {
                Log.Error($"Failed checking the appliance [ip:'{auth.Ip}'] within vCenter. Error ('{e.Message}')");
                error = Error(ErrorModel.ErrorCodeEnum.VCenter_FailedNetworkOperation, "Failed checking the appliance within vCenter: " + e.Message);
                return null;
            }
            finally
            {
                session?.Disconnect();
            }

            // Returned outside the try, so the session is already disconnected and every check has
            // passed.
            return new ClusterSecurityData
            {
                Certificate = cert.CertificatePem,
                Key = cert.PrivateKeyPem,
                CertificateCA = certCA.CertificatePem,
                KeyCA = certCA.PrivateKeyPem
            };
        }

        /// <summary>
        /// Returns only the stored login; the password is never included.
        /// </summary>
        public VCenterUser GetDefaultUser(out ErrorModel error)
        {
            error = null;

            var vCenter = _configProvider.GetConfiguration();
            if (!vCenter.IsConfigured)
            {
                error = Error(ErrorModel.ErrorCodeEnum.NoPlugin, "Plugin is not installed on current appliance");
                return null;
            }

            return new VCenterUser
            {
                Login = vCenter.Authentication?.User
            };
        }

        /// <summary>
        /// Steps run in order: check input, require both configurations, log in with the new user,
        /// check privileges, then save. The stored user changes only when all of them succeed.
        /// </summary>
        public bool SetDefaultUser(VCenterUser user, out ErrorModel error)
        {
            error = null;

            if (string.IsNullOrEmpty(user?.Login) || string.IsNullOrEmpty(user.Password))
            {
                error = Error(ErrorModel.ErrorCodeEnum.INVALID_PARAMETER, "No user login or password passed");
                return false;
            }

            var vCenter = _configProvider.GetConfiguration();
            var provider = new VCenterPluginConfigurationProvider(_storage);
            var config = provider.GetConfiguration();
            // Both the vCenter configuration and the plugin configuration's VCenter section must
            // exist, because the latter is what gets updated.
            if (!vCenter.IsConfigured || config?.VCenter == null)
            {
                error = Error(ErrorModel.ErrorCodeEnum.NoPlugin, "Plugin is not installed on current appliance");
                return false;
            }

            Log.Info($"Checking the new default user '{user.Login}' on vCenter '{vCenter.Host}'");
            var session = VCenterApiSession.TryConnectByCreds(vCenter.Host, user.Login, user.Password, out var status);
            if (session == null)
            {
                // A NOT_AUTHORIZED status is reported as InvalidCredentials; any other status code
                // is passed through as the error code.
                error = status == ErrorModel.ErrorCodeEnum.NOT_AUTHORIZED
                    ? Error(ErrorModel.ErrorCodeEnum.InvalidCredentials, $"Failed to log in to vCenter as '{user.Login}'")
                    : Error(status, $"vCenter '{vCenter.Host}' is not available");
                return false;
            }

            try
            {
                if (!session.HasPrivilegesOn(VCenterPrivilegeSets.REGULAR_PRIVILEGES))
                {
                    error = Error(ErrorModel.ErrorCodeEnum.VCenter_AccessDenied, $"User '{user.Login}' has not all privileges needed");
                    return false;
                }
            }
            finally
            {
                // The check session is closed before the configuration is written, whatever the
                // privilege result.
                session.Disconnect();
            }

            // Replaces the whole authentication object in the plugin configuration read earlier;
            // the configuration cached by _configProvider is not touched here.
            config.VCenter.Authentication = new VCenterConfiguration.VCenterAuth
            {
                User = user.Login,
                Pwd = user.Password
            };

            // A save failure returns false even though the login and privileges were already
            // verified.
            if (!provider.SaveConfiguration(config))
            {
                error = Error(ErrorModel.ErrorCodeEnum.INTERNAL_SERVER_ERROR, "Failed to store the default user");
                return false;
            }

            Log.Info($"Default vCenter user changed to '{user.Login}'");

            return true;
        }

        /// <summary>
        /// Always returns exactly one item for the given IP. Binding data comes from vCenter and
        /// availability comes from the appliance environment; a vCenter failure leaves IsBound
        /// false and the environment is still checked.
        /// </summary>
        public PluginApplianceHealthInfo[] GetApplianceHealth(string ip, DtoPluginApiSessionInfo vCenterSession = null)
        {
            var health = new PluginApplianceHealthInfo { Ip = ip };

            VCenterApiSession vims = null;
            try
            {
                vims = VCenterSessionService.Instance.GetSession((vCenterSession?.SessionId, vCenterSession?.GatewayUrl));

                var plugin = new VCenterExtensionUtils(vims).FindRegisteredPlugin(ApplicationInfoService.ApplicationUID);
                // Matches by exact IP string; the first bound appliance with that IP wins.
                var appliance = plugin?.Appliances?.FirstOrDefault(apl => apl.Ip == ip);
                if (appliance != null)
                {
                    health.IsBound = true;
                    health.Uid = appliance.Uid;
                    health.Name = appliance.Name;
                }
            }
            catch (Exception e)
            {
                Log.Warn($"Failed looking up appliance '{ip}' within vCenter. Error ('{e.Message}')");
            }
            finally
            {
                vims?.Disconnect();
            }

            // Compares the local management interface IP as a string. A match reads the local
            // environment; anything else asks the remote appliance through the non-throwing Try
            // call.
            var isLocal = ApplianceUtils.GetApplianceManagementInterface()?.Ip?.ToString() == ip;
            var env = isLocal
                ? ApplianceUtils.GetApplianceEnvironment()
                : ApplianceUtils.TryGetApplianceEnvironment(ip);

            // A missing environment means unavailable, with State and Version left null.
            health.IsAvailable = env != null;
            health.State = env?.State;
            health.Version = env?.Version;

            return new[] { health };
        }

        public void UnbindCurrentAppliance()
        {
            Log.Warn("Unbinding current appliance from the plugin");
            // Only local storage is changed; vCenter is not contacted here.
            VCenterPluginUtils.RemoveLocalAppliance(_storage);
        }

        /// <summary>
        /// Not configured gives PluginNotInstalled. A failed login gives InvalidVCenterCreds for
        /// NOT_AUTHORIZED and VCenterUnavailable for any other status. Otherwise the result of
        /// ValidateInstallation is returned, and it may combine several flags.
        /// </summary>
        public PluginSetupValidationStatus ValidatePluginInstallation()
        {
            var vCenter = _configProvider.GetConfiguration();
            if (!vCenter.IsConfigured)
                return PluginSetupValidationStatus.PluginNotInstalled;

            var session = VCenterApiSession.TryConnectByCreds(vCenter.Host, vCenter.Authentication?.User, vCenter.Authentication?.Pwd, out var status);
            if (session == null)
            {
                return status == ErrorModel.ErrorCodeEnum.NOT_AUTHORIZED
                    ? PluginSetupValidationStatus.InvalidVCenterCreds
                    : PluginSetupValidationStatus.VCenterUnavailable;
            }

            try
            {
                var result = ValidateInstallation(session, vCenter);
                Log.Info($"Plugin validation status '{result}'");
                return result;
            }
            finally
            {
                session.Disconnect();
            }
        }

        /// <summary>
        /// Overload that validates through the caller's plugin UI session and reduces the result to
        /// a bool.
        /// </summary>
        public bool ValidatePluginInstallation(DtoPluginApiSessionInfo targetVCenterSession)
        {
            var vCenter = _configProvider.GetConfiguration();
            if (!vCenter.IsConfigured)
            {
                Log.Error($"Plugin validation status '{PluginSetupValidationStatus.PluginNotInstalled}'");
                return false;
            }

            VCenterApiSession vims = null;
            try
            {
                vims = VCenterSessionService.Instance.GetSession((targetVCenterSession?.SessionId, targetVCenterSession?.GatewayUrl));

                var result = ValidateInstallation(vims, vCenter);
                // Only the bits under the 0x0F mask are compared with Valid, so a result combining
                // Valid with flags outside that mask still passes.
                if (((int)result & 0x0F) != (int)PluginSetupValidationStatus.Valid)
                {
                    Log.Error($"Plugin validation status '{result}'");
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                // Any exception here, including a failed session lookup, is logged as
                // VCenterUnavailable and returns false.
                Log.Error($"Plugin validation status '{PluginSetupValidationStatus.VCenterUnavailable}'. Error ('{e.Message}')");
                return false;
            }
            finally
            {
                vims?.Disconnect();
            }
        }

        #endregion // IPluginService implementation

        #region IPluginNotificationService implementation

        public void OnApplianceActive()
        {
            Log.Info("Appliance became active. Updating its registration within vCenter");
            // Passes no address, so UpdateApplianceManagementInterface receives null for
            // ipAddress.
            OnApplianceManagementInterfaceChanged();
        }

        public void OnApplianceManagementInterfaceChanged(string ipAddress = null)
        {
            var vCenter = _configProvider.GetConfiguration();
            if (!vCenter.IsConfigured)
            {
                Log.Warn("Plugin is not installed on current appliance. Nothing to update");
                return;
            }

            try
            {
                // vCenter is updated first. If that throws, the catch only logs and the stored
                // appliance is left unchanged.
                var appliance = VCenterPluginUtils.UpdateApplianceManagementInterface(vCenter, ipAddress);

                // Copies the IP, thumbprint and name returned by vCenter into the stored
                // appliance, so local data follows vCenter.
                UpdateStoredAppliance(stored =>
                {
                    stored.ApplianceIP = appliance.Ip;
                    stored.ApplianceCertThumbprint = appliance.CertThumbprint;
                    stored.ApplianceName = appliance.Name;
                });

                Log.Info($"Appliance registration updated [ip:'{appliance.Ip}', name:'{appliance.Name}']");
            }
            catch (Exception e)
            {
                Log.Error($"Failed to update the appliance management interface within vCenter. Error ('{e.Message}')");
            }
        }

        public void OnApplianceNameChanged()
        {
            var vCenter = _configProvider.GetConfiguration();
            if (!vCenter.IsConfigured)
            {
                Log.Warn("Plugin is not installed on current appliance. Nothing to update");
                return;
            }

            try
            {
                // Runs before UpdateApplianceName reads and pushes the name.
                ApplianceUtils.RevokeApplianceName();

                var name = VCenterPluginUtils.UpdateApplianceName(vCenter);
                // A null name leaves the stored configuration as it was and only logs a warning.
                if (name == null)
                {
                    Log.Warn("Appliance name was not updated within vCenter");
                    return;
                }

                UpdateStoredAppliance(stored => stored.ApplianceName = name);

                Log.Info($"Appliance name updated to '{name}'");
            }
            catch (Exception e)
            {
                Log.Error($"Failed to update the appliance name within vCenter. Error ('{e.Message}')");
            }
        }

        public void OnAppliancePluginDetached()
        {
            Log.Warn("Plugin detached from current appliance");
            // Delegates to UnbindCurrentAppliance, so two warnings are logged for one detach.
            UnbindCurrentAppliance();
        }

        #endregion // IPluginNotificationService implementation

        #region Helpers

        /// <summary>
        /// Checks run in order and the first failure returns at once: vCenter instance GUID, plugin
        /// registration, then whether this appliance is bound. A bound appliance starts as Valid,
        /// and flags are OR-ed in for a changed IP, a changed certificate and a changed name. For
        /// example, a UID match with a different management IP gives Valid |
        /// ApplianceInterfaceChanged.
        /// </summary>
        private PluginSetupValidationStatus ValidateInstallation(VCenterApiSession session, VCenterConfiguration vCenter)
        {
            var guid = VCenterUtils.GetVCenterGUID(session.Api);
            // Skipped when no GUID is stored, so configurations without one accept any vCenter
            // instance.
            if (!string.IsNullOrEmpty(vCenter.GUID) && guid != vCenter.GUID)
            {
                Log.Warn($"vCenter instance mismatch [registered:'{vCenter.GUID}', actual:'{guid}']");
                return PluginSetupValidationStatus.InvalidVCenterInstance;
            }

            var plugin = new VCenterExtensionUtils(session).FindRegisteredPlugin(ApplicationInfoService.ApplicationUID);
            if (plugin == null)
                return PluginSetupValidationStatus.PluginNotInstalled;

            var uid = ApplianceUtils.GetApplianceUid();
            var mgmtIp = ApplianceUtils.GetApplianceManagementInterface()?.Ip?.ToString();

            // An empty local UID never matches. Falling back to a match by management IP is
            // allowed only when the plugin is not in multi-appliance mode.
            var appliance = plugin.Appliances?.FirstOrDefault(apl => !string.IsNullOrEmpty(uid) && apl.Uid == uid)
                ?? (plugin.IsMultiApplianceMode ? null : plugin.Appliances?.FirstOrDefault(apl => apl.Ip == mgmtIp));
            if (appliance == null)
                return PluginSetupValidationStatus.PluginDetached;

            var result = PluginSetupValidationStatus.Valid;

            // Each change check is skipped when the local value is empty, so an unknown local
            // value never raises a flag.
            if (!string.IsNullOrEmpty(mgmtIp) && appliance.Ip != mgmtIp)
                result |= PluginSetupValidationStatus.ApplianceInterfaceChanged;

            var certThumbprint = ApplianceUtils.GetApplianceWebConsoleCertificateThumbprint();
            if (!string.IsNullOrEmpty(certThumbprint) && !SameThumbprint(appliance.CertThumbprint, certThumbprint))
                result |= PluginSetupValidationStatus.ApplianceCertChanged;

            var name = ApplianceUtils.GetApplianceName();
            // The name is compared only in multi-appliance mode; in single mode a different name
            // adds no flag.
            if (plugin.IsMultiApplianceMode && !string.IsNullOrEmpty(name) && appliance.Name != name)
                result |= PluginSetupValidationStatus.ApplianceNameChanged;

            return result;
        }

        /// <summary>
        /// Read-modify-save of the stored plugin configuration. A missing configuration is skipped
        /// silently, and a failed save only logs a warning.
        /// </summary>
        private void UpdateStoredAppliance(Action<VCenterPluginApplianceConfiguration> update)
        {
            var provider = new VCenterPluginConfigurationProvider(_storage);
            var config = provider.GetConfiguration();
            if (config == null)
                return;

            update(config.Appliance);

            if (!provider.SaveConfiguration(config))
                Log.Warn("Failed to store the appliance configuration");
        }

        private static bool SameThumbprint(string left, string right)
        {
            // An empty value on either side never matches, even when both sides are empty.
            if (string.IsNullOrEmpty(left) || string.IsNullOrEmpty(right))
                return false;

            // Removes colons and ignores case, so "AB:cd:12" equals "abCD12".
            return string.Equals(left.Replace(":", ""), right.Replace(":", ""), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds the ErrorModel that every out-parameter method in this class returns.
        /// </summary>
        private static ErrorModel Error(ErrorModel.ErrorCodeEnum code, string message)
        {
            return new ErrorModel
            {
                ErrorCode = code,
                Message = message
            };
        }

        #endregion // Helpers
    }
}
