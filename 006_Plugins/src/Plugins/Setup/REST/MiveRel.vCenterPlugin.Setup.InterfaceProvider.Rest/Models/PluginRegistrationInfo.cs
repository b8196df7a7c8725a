using System.Runtime.Serialization;
using LanroLia.Common.Data.Model;
using MiveRel.vCenter.Utils.Models;
using MiveRel.vCenterPlugin.InterfaceProvider.Rest.Models;

namespace MiveRel.vCenterPlugin.Setup.Rest.Models
{
    public class PluginRegistrationInfo : ModelObject
    {
        [DataMember(Name = "pluginInfo")]
        public string PluginInfo;

        [DataMember(Name = "build")]
        public string Build;

        [DataMember(Name = "version")]
        public string Version;

        [DataMember(Name = "lastChecked")]
        public string LastChecked;

        [DataMember(Name = "hypervisorHost")]
        public string Hypervisor;

        [DataMember(Name = "isUpdateReady")]
        public bool IsUpdateReady;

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
