/*
 * LogLevelType lists levels from Trace to Off, with underlying values 0 to 6. Its EnumMember
 * strings match the member names, so JSON carries "Trace", "Info" and so on.
 */
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace MiveRel.vCenterPlugin.Common.Appliance.Models
{
    [DataContract]
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum LogLevelType
    {
        [EnumMember(Value = "Trace")]
        Trace,

        [EnumMember(Value = "Debug")]
        Debug,

        [EnumMember(Value = "Info")]
        Info,

        [EnumMember(Value = "Warn")]
        Warn,

        [EnumMember(Value = "Error")]
        Error,

        [EnumMember(Value = "Fatal")]
        Fatal,

        [EnumMember(Value = "Off")]
        Off
    };
}
