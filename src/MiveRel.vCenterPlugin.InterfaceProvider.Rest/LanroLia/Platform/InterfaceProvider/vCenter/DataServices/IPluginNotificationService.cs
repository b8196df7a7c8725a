using LanroLia.Common.Data.Model.Platform;
using MiveRel.vCenterPlugin.Common.Appliance.Models;
using MiveRel.vCenterPlugin.Common.DTO;
using MiveRel.vCenterPlugin.Common.Multiappliance.Models;
using MiveRel.vCenterPlugin.InterfaceProvider.Rest.Models;
using LanroLia.Common.Storage;
using LanroLia.Common.InterfaceProvider.Rest.DataServices;

namespace LanroLia.Platform.InterfaceProvider.vCenter.DataServices
{
    #region Notify plugin services

    public interface IPluginNotificationService
    {
        /// <summary>
        /// Notification about active state of appliance
        /// </summary>
        void OnApplianceActive();

        /// <summary>
        /// Notification about appliance management interface IP changed
        /// </summary>
        /// <param name="ipAddress">New IP address for management interface</param>
        void OnApplianceManagementInterfaceChanged(string ipAddress = null);

        /// <summary>
        /// Notification about appliance name changed
        /// </summary>
        void OnApplianceNameChanged();

        /// <summary>
        /// Notification about plugin detached from appliance
        /// </summary>
        public void OnAppliancePluginDetached();
    }

    #endregion
}
