/*
 * HypervisorTypeModel is written to JSON as lowercase strings, because StringEnumConverter emits
 * each member's EnumMember value rather than its number.
 */
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace MiveRel.vCenterPlugin.Common.Appliance.Models
{
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum HypervisorTypeModel
    {
        [EnumMember(Value = "unknown")]
        Unknown,

        [EnumMember(Value = "vmware")]
        VMware,

        [EnumMember(Value = "hyperv")]
        HyperV,

        [EnumMember(Value = "kvm")]
        Kvm,
    }
}
