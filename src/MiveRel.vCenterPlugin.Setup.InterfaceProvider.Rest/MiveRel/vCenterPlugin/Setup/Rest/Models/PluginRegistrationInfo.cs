using System.Runtime.Serialization;
using LanroLia.Common.Data.Model;
using MiveRel.vCenter.Utils.Models;
using MiveRel.vCenterPlugin.InterfaceProvider.Rest.Models;

namespace MiveRel.vCenterPlugin.Setup.Rest.Models
{
    /// <summary>
    /// Информация о плагине
    /// </summary>
    public class PluginRegistrationInfo : ModelObject
    {
        /// <summary>
        /// Информация о плагине.
        /// </summary>
        [DataMember(Name = "pluginInfo")]
        public string PluginInfo;

        /// <summary>
        /// Информация о сборке
        /// </summary>
        [DataMember(Name = "build")]
        public string Build;

        /// <summary>
        /// Информация о версии
        /// </summary>
        [DataMember(Name = "version")]
        public string Version;

        /// <summary>
        /// Информация о последнем обновлении плагина.
        /// </summary>
        [DataMember(Name = "lastChecked")]
        public string LastChecked;

        /// <summary>
        /// Информация о гипервизоре
        /// </summary>
        [DataMember(Name = "hypervisorHost")]
        public string Hypervisor;

        /// <summary>
        /// Проверка о наличии обновлений плагина.
        /// </summary>
        [DataMember(Name = "isUpdateReady")]
        public bool IsUpdateReady;

        /// <summary>
        /// Билд плагина
        /// </summary>
        [DataMember(Name = "pluginUpdateInfo")]
        public PluginBuildInfo PluginBuildInfo;

        [DataMember(Name = "pluginThumbprint")]
        public string Thumbprint;

        [DataMember(Name = "pluginIp")]
        public string PluginIp;

        [DataMember(Name = "isMultiApplianceSupport")]
        public bool IsMultiApplianceSupport;

        [DataMember(Name = "installedOnVCenter")]
        public string InstalledOnVCenter;

        [DataMember(Name = "isMultiApplianceMode")]
        public bool IsMultiApplianceMode;

        [DataMember(Name = "appliances")]
        public VCenterApplianceInfo[] Appliances;
    }
}
