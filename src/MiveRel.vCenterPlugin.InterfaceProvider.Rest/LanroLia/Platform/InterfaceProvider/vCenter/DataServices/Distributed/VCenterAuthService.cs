/*
 * Validates a vCenter plugin UI session in stages and maps each failing stage to its own status.
 * The stages are: check the inputs, load the stored plugin configuration and require it to be
 * configured, then connect with the session id, configured GUID and gateway URL. Last, it checks
 * that the user holds the regular privilege set on the inventory root folder. The vCenter session
 * is disconnected before the result is returned, and only the user name is read from it
 * afterwards.
 */
using LanroLia.Common;
using LanroLia.Common.Data.Model.Plugin.Requests;
using LanroLia.Common.Data.Model.Plugin.Responses;
using LanroLia.Common.DTO;
using LanroLia.Common.InterfaceProvider.Rest.DataServices;
using LanroLia.Common.Services;
using LanroLia.Common.Storage;
using MiveRel.vCenter.Utils;
using MiveRel.vCenter.Utils.Sessions;
using MiveRel.vCenterPlugin.Common;
using MiveRel.vCenterPlugin.InterfaceProvider.Rest.Models;
using static MiveRel.vCenter.Utils.VCenterUtils;

namespace LanroLia.Platform.InterfaceProvider.vCenter.DataServices.Distributed
{
    internal class VCenterAuthService : DataServiceBase, IVCenterAuthService
    {
        IPlatform _platform;

        VCenterConfigurationProvider _configProvider;

        /// <summary>
        /// Logger named after this class.
        /// </summary>
        private NLog.ILogger _logger = NLog.LogManager.GetCurrentClassLogger();

        public VCenterAuthService(IPlatform platform) : base(platform)
        {
            _platform = platform;

            _configProvider = new VCenterConfigurationProvider(_platform);
        }

        #region IVCenterAuthService implementation

        /// <summary>
        /// Possible statuses are InvalidData for empty input, Failed for configuration or
        /// privilege-check errors, Expired when the connection fails, NoPrivileges and Ok.
        /// </summary>
        public virtual VCenterSessionValidationResult ValidateSSOSession(string ssId, string pluginGatewayUrl)
        {
            _logger.Info("Validating session ...");

            // The session id is never written to the log; it shows as "***" or "undefined".
            if (string.IsNullOrEmpty(pluginGatewayUrl) || string.IsNullOrEmpty(ssId))
            {
                _logger.Error($"Invalid session parameters passed [plugin_gw_url:'{pluginGatewayUrl ?? "undefined"}'," +
                    $"vcenter_szsid:'{(string.IsNullOrEmpty(ssId) ? "undefined" : "***")}']");
                return new VCenterSessionValidationResult
                {
                    Status = ESessionValidationStatus.InvalidData,
                    Description = "Invalid vCenter session data passed"
                };
            }

            _logger.Debug("Reading information about installed plugin from storage");
            // The configuration is read again on every call rather than cached.
            VCenterConfiguration configuration = _configProvider.GetConfiguration();
            if (configuration == null)
            {
                _logger.Error("No valid information about installed plugin found");
                return new VCenterSessionValidationResult
                {
                    Status = ESessionValidationStatus.Failed,
                    Description = "No valid information about installed plugin found"
                };
            }
            else
            {
                if (!configuration.IsConfigured)
                {
                    _logger.Error("Plugin not installed");
                    return new VCenterSessionValidationResult
                    {
                        Status = ESessionValidationStatus.Failed,
                        Description = "Plugin not installed"
                    };
                }
            }

            _logger.Debug("Acquiring user session information");
            VCenterApiSession vims = null;
            try
            {
                // Any exception here, including the one thrown for a null session, is reported as
                // Expired with "Invalid session ID", whatever the real cause was.
                vims = VCenterApiSession.ConnectByPluginUiSession(
                    configuration.Host,
                    new VCenterPluginUiSession(ssId, configuration.GUID, pluginGatewayUrl));
                if (vims == null)
                    throw new Exception($"Invalid session data [ss_id:'{ssId ?? "undefined"}', " +
                        $"plugin_gateway:'{pluginGatewayUrl ?? "undefined"}', " +
                        $"vcenter_guid:'{configuration.GUID ?? "undefined"}'");
            }
            catch (Exception)
            {
                vims?.Disconnect();
                return new VCenterSessionValidationResult
                {
                    Status = ESessionValidationStatus.Expired,
                    Description = "Invalid session ID"
                };
            }

            _logger.Debug("Checking privileges for user '" + vims.UserName + "'");

            try
            {
                // Privileges are checked against the root folder from the service content, so they
                // must hold at the top of the inventory.
                if (!vims.HasPrivilegesOn(VCenterPrivilegeSets.REGULAR_PRIVILEGES, vims.Api.ServiceContent.RootFolder))
                {
                    _logger.Error("Session user '" + vims.UserName + "' has not all privileges needed");
                    return new VCenterSessionValidationResult
                    {
                        Status = ESessionValidationStatus.NoPrivileges,
                        Description = "Session user has not all privileges needed.",
                        User = vims.UserName ?? ""
                    };
                }
            }
            catch (Exception e)
            {
                _logger.Error("Failed to check user privileges. Error: " + e.Message);
                return new VCenterSessionValidationResult
                {
                    Status = ESessionValidationStatus.Failed,
                    Description = "Failed to check user privileges."
                };
            }
            finally
            {
                // Disconnects after the privilege check on every outcome, including both early
                // returns.
                vims?.Disconnect();
            }

            // The user name is still read from the disconnected session object for the log and the
            // result.
            _logger.Info("SSO login completed successfully for user '" + vims.UserName + "'");

            return new VCenterSessionValidationResult
            {
                Status = ESessionValidationStatus.Ok,
                Description = null,
                User = vims.UserName ?? "",
            };
        }
        #endregion // #region IVCenterAuthService implementation
    }
}
