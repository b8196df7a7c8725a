/*
 * Request body for removing the plugin: vCenter credentials plus an array of appliances, each
 * described by PluginApplianceSettings.
 */
using System.Runtime.Serialization;
using MiveRel.vCenter.Utils.Models;

namespace MiveRel.vCenterPlugin.Setup.Rest.Models
{
    [DataContract]
    public class PluginRemoveSettings
    {
        [DataMember(Name = "vcenter")]
        public VCenterCredentials vCenter { get; set; }

        [DataMember(Name = "appliances")]
        public PluginApplianceSettings[] Appliances { get; set; }
    }
}
