/*
 * Data contracts describing one plugin appliance: PluginApplianceInfo gives its name and uid, and
 * its Status points to the vCenter it is installed in, as a VCenterInfo with host, IP, guid and
 * thumbprint. TryGetClusterApplianceInfo reads this shape from the cluster appliance endpoint.
 */
using System.Runtime.Serialization;

using LanroLia.Common.Data.Model;

namespace MiveRel.vCenterPlugin.Common.Multiappliance.Models
{

    [DataContract]
    public class PluginApplianceStatus
    {
        [DataMember(Name = "installedVCenter")]
        public VCenterInfo InstalledVCenter { get; set; }
    }

    [DataContract]
    public class PluginApplianceInfo
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "uid")]
        public string Uid { get; set; }

        [DataMember(Name = "status")]
        public PluginApplianceStatus Status { get; set; }
    }

    [DataContract]
    public class VCenterInfo
    {
        [DataMember(Name = "host")]
        public string Host;

        [DataMember(Name = "ip")]
        public string Ip;

        [DataMember(Name = "guid")]
        public string Guid;

        /// <summary>
        /// The C# field is named Thumb, but it is serialized under the key "thumbprint".
        /// </summary>
        [DataMember(Name = "thumbprint")]
        public string Thumb;

    }
}
