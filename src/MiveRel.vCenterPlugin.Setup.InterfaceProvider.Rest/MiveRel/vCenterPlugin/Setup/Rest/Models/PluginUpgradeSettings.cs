/*
 * Upgrade request that carries only the vCenter credentials, under the name "vcenter".
 */
using System.Runtime.Serialization;
using MiveRel.vCenter.Utils.Models;

namespace MiveRel.vCenterPlugin.Setup.Rest.Models
{
    public class PluginUpgradeSettings
    {
        [DataMember(Name = "vcenter")]
        public VCenterCredentials vCenter { get; set; }
    }
}
