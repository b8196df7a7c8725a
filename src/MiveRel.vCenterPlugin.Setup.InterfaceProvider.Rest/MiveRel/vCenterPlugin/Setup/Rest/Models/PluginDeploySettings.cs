/*
 * Request body for deploying the plugin: vCenter credentials under "vcenter" and plugin settings,
 * whose only member is the plugin IP, under "pluginSettings".
 */
using System.Runtime.Serialization;
using MiveRel.vCenter.Utils.Models;

namespace MiveRel.vCenterPlugin.Setup.Rest.Models
{
    [DataContract]
    public class PluginDeploySettings
    {
        [DataMember(Name = "vcenter")]
        public VCenterCredentials vCenter { get; set; }
        [DataMember(Name = "pluginSettings")]
        public PluginSettings Settings { get; set; }
    }
}
