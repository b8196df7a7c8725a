/*
 * Data-contract model pairing a thumbprint string with an IP string, serialized under the member
 * names "thumbprint" and "ip".
 */
using System.Runtime.Serialization;
using LanroLia.Common.Data.Model;

namespace MiveRel.vCenterPlugin.InterfaceProvider.Rest.Models {
    [DataContract]
    public class PluginApplianceAuthorization : ModelObject {
        [DataMember(Name = "thumbprint")]
        public string Thumbprint { get; set; }

        [DataMember(Name = "ip")]
        public string Ip { get; set; }
    }
}
