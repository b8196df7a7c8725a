/*
 * ServiceState is written as "ok", "invalid" or "notConfigured". Ok is value 0, so an unset field
 * reads Ok.
 */
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace MiveRel.vCenterPlugin.Common.Appliance.Models
{
    [DataContract]
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum ServiceState
    {
        [EnumMember(Value = "ok")]
        Ok,

        [EnumMember(Value = "invalid")]
        Invalid,

        [EnumMember(Value = "notConfigured")]
        NotConfigured,
    };
}
