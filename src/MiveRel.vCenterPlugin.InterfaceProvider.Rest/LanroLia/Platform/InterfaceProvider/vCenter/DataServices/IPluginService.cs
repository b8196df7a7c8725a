using LanroLia.Common.InterfaceProvider.Rest.DataServices;
using MiveRel.vCenterPlugin.Common.Appliance.Models;
using MiveRel.vCenterPlugin.Common.DTO;
using MiveRel.vCenterPlugin.InterfaceProvider.Rest.Models;
using MiveRel.vCenterPlugin.Common.Multiappliance.Models;
using MiveRel.vCenter.Utils.DTO;
using LanroLia.Common.Data.Model.Platform;

namespace LanroLia.Platform.InterfaceProvider.vCenter.DataServices
{
    #region Plugin Service

    // Specifies plugin validation status
    public enum PluginSetupValidationStatus
    {
        // Plugin validated
        Valid = 0x00,
        // Invalid vCenter credentials
        InvalidVCenterCreds = 0x01,
        // vCenter instance missmatch
        InvalidVCenterInstance = 0x02,
        // vCenter is unavailable
        VCenterUnavailable = 0x03,
        // Plugin was detached from appliance
        PluginDetached = 0x04,
        // Plugin not installed (UID was not found)
        PluginNotInstalled = 0x05,

        // ... Second num -> OR'ed flags ...

        // Changed appliance ip address(es)
        ApplianceInterfaceChanged = 0x20,
        // Changed appliance certificate
        ApplianceCertChanged = 0x40,
        // Changed appliance name
        ApplianceNameChanged = 0x80
    }

    /// <summary>
    /// vCenter plugin service, that contains IPluginNotificationService implementation
    /// </summary>
    public interface IPluginService : IDataService
    {
        /// <summary>
        /// Gets the information about the plugin.
        /// </summary>
        /// <returns>The information about the plugin.</returns>
        PluginInfo GetPluginInfo();

        /// <summary>
        /// Gets brief info about the cluster appliances (used during cluster tasks). 
        /// Host and Target information are filled. Plugin info is omitted
        /// </summary>
        /// <param name="auth">auth_token from gateway (header X-Subject-Token)</param>
        /// <param name="error">Valid only when returned array is empty</param>
        /// <returns>Brief info about the cluster appliances</returns>
        PluginApplianceInfo[] GetClusterAppliancesInfo(DtoPluginApiSessionInfo auth, out ErrorModel error);

        /// <summary>
        /// Gets brief info about current appliance.
        /// </summary>
        /// <param name="reqApplianceStatus">A flag that says whether ApplianceStatus must be filled</param>
        /// <param name="error">Valid only when returned value is null</param>
        /// <returns>Brief info about current appliance</returns>
        PluginApplianceInfo GetApplianceInfo(bool reqApplianceStatus, out ErrorModel error);

        /// <summary>
        /// Gets information about the cluster certificate.
        /// Returned object CertificateInfo.StsSslCertificates == null on error
        /// </summary>
        /// <param name="error">Valid only when  CertificateInfo.StsSslCertificates == null</param>
        /// <returns>Information about the cluster certificate.</returns>
        CertificateInfo GetClusterCertificateInfo(out ErrorModel error);

        /// <summary>
        /// Used for retrieving the key information for accessing the cluster by scheduled tasks.
        /// If not possible, then error.ErrorCode = NotFound will be returned.
        /// If appliance not in appropriate state, then error.ErrorCode = Busy will be returned.
        /// Notice: implemented only at Cluster Manager appliance. On error LocalPublicKey will be zero length.
        /// </summary>
        /// <param name="auth">appliance auth_token from header X-Subject-Token</param>
        /// <param name="error">Valid, if LocalPublicKey.Length == 0</param>
        /// <returns>appliance information</returns>
        ClusterSecurityData GetClusterSecurityData(DtoApplianceAuthentication auth, out ErrorModel error);

        /// <summary>
        /// Gets the information about the appliance's default user.
        /// </summary>
        /// <param name="error">Valid only when returned value is null</param>
        /// <returns>The default user information.</returns>
        VCenterUser GetDefaultUser(out ErrorModel error);

        /// <summary>
        /// Sets the information about the appliance's default user.
        /// </summary>
        /// <param name="user">Default user information object to set.</param>
        /// <param name="error">Valid only when returned value false</param>
        /// <returns>True if set success, false if set failed.</returns>
        bool SetDefaultUser(VCenterUser user, out ErrorModel error);

        /// <summary>
        /// Gets appliance health status.
        /// </summary>
        /// <param name="ip">Appliance IP address</param>
        /// <param name="vCenterSession">vCenter session details</param>
        /// <returns>Returns status of appliance</returns>
        PluginApplianceHealthInfo[] GetApplianceHealth(string ip, DtoPluginApiSessionInfo vCenterSession = null);

        /// <summary>
        /// Calls platform function UnbindFromCluster on current appliance
        /// </summary>
        void UnbindCurrentAppliance();

        /// <summary>
        /// Returns notify services
        /// </summary>
        IPluginNotificationService Notify
        {
            get;
        }

        /// <summary>
        /// Validates plugin instalation
        /// </summary>
        /// <returns>Validation status</returns>
        PluginSetupValidationStatus ValidatePluginInstallation();

        /// <summary>
        /// Validates plugin instalation
        /// </summary>
        /// <param name="targetVCenterSession">Target vCenter session settings</param>
        /// <returns>On false - print additional error about validation status</returns>
        bool ValidatePluginInstallation(DtoPluginApiSessionInfo targetVCenterSession);
    }

    #endregion
}
