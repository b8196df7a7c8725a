/*
 * Identifies one appliance by thumbprint, IP, name and uid. It uses public fields rather than
 * properties and is marked both [DataContract] and [Serializable].
 */
using System.Runtime.Serialization;

namespace MiveRel.vCenterPlugin.Setup.Rest.Models
{
    [DataContract]
    [System.Serializable]
    public class PluginApplianceSettings
    {
        [DataMember(Name = "applianceThumbprint")]
        public string CertThumbprint;

        [DataMember(Name = "applianceIp")]
        public string Ip;

        [DataMember(Name = "applianceName")]
        public string Name;

        [DataMember(Name = "applianceUid")]
        public string Uid;
    }
}
