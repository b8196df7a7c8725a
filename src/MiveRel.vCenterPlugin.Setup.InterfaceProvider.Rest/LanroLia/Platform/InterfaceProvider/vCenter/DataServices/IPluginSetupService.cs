using LanroLia.Common.Data.Model.Platform;
using LanroLia.Common.InterfaceProvider.Rest.DataServices;

using MiveRel.vCenter.Utils.Models;
using MiveRel.vCenterPlugin.Setup.Rest.Models;

namespace LanroLia.Platform.InterfaceProvider.vCenter.DataServices;

public interface IPluginSetupService : IDataService
{
    /// <summary>
    /// Install plugin on specified vCenter
    /// </summary>
    /// <param name="deploySettings">Settings to create the plugin with</param>
    /// <returns>Started task</returns>
    TaskModel InstallPlugin(PluginDeploySettings deploySettings);

    /// <summary>
    /// Upgrade plugin on specified vCenter
    /// </summary>
    /// <param name="upgradeSettings">Settings to upgrade the plugin with</param>
    /// <returns>Started task</returns>
    TaskModel UpgradePlugin(PluginUpgradeSettings upgradeSettings);

    /// <summary>
    /// Remove plugin from specified vCenter
    /// </summary>
    /// <param name="removeSettings">Remove settings</param>
    /// <returns>Started task</returns>
    TaskModel UnInstallPlugin(PluginRemoveSettings removeSettings);

    /// <summary>
    /// Check if the interface IP is valid or not
    /// </summary>
    /// <param name="pluginInterface">Interface IP to check</param>
    /// <returns>Indication, whether it is valid or not</returns>
    PluginInterfaceValidationResult ValidatePluginIp(PluginInterfaceSettings pluginInterface);

    /// <summary>
    /// Validate connection to vCenter
    /// </summary>
    /// <param name="creds">Credentials to check</param>
    /// <returns>Information about whether connection can be established</returns>
    VCenterValidationInfo ValidateConnection(VCenterCredentials creds);

    /// <summary>
    /// Check currently installed plugin. Maximum 1 plugin at once may be installed on one vCenter
    /// </summary>
    /// <param name="creds">Credentials to check</param>
    /// <returns>Information about the installed plugin</returns>
    PluginRegistrationInfo CheckInstalledPlugin(VCenterCredentials creds);

    /// <summary>
    /// Returns build version information
    /// </summary>
    /// <returns>Information about plugin build version</returns>
    MiveRel.vCenterPlugin.InterfaceProvider.Rest.Models.PluginBuildInfo GetPluginBuildInfo();

    /// <summary>
    /// Returns information about the environment we have inside the appliance
    /// </summary>
    ApplianceInfo GetApplianceInfo();

    /// <summary>
    /// Save state
    /// </summary>
    /// <param name="state">State to save</param>
    void SaveState(object state);

    /// <summary>
    /// Get state
    /// </summary>
    /// <returns>Saved state</returns>
    object GetState();
}
