/*
 * Defines appliance-side enums whose JSON form is the EnumMember string, not the member name or
 * number. StringEnumConverter on each type makes Newtonsoft read and write those strings, and
 * DataContract lets data-contract serializers use the same values. For example,
 * ServiceState.NotConfigured travels as "notConfigured".
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace LanroLia.Platform.InterfaceProvider.vCenter.Models.Appliance;

[DataContract]
[JsonConverter(typeof(StringEnumConverter))]
public enum GeneralLicenseType
{
    [EnumMember(Value = "unlicensed")]
    Unlicensed,
    [EnumMember(Value = "free")]
    Free,
    [EnumMember(Value = "trial")]
    Trial,
    [EnumMember(Value = "paid")]
    Paid
}

[DataContract]
[JsonConverter(typeof(StringEnumConverter))]
public enum OperationStatus
{
    [EnumMember(Value = "success")]
    Success,
    [EnumMember(Value = "failed")]
    Failed
}

[DataContract]
[JsonConverter(typeof(StringEnumConverter))]
public enum LogLevelType
{
    /// <summary>
    /// Unlike the other enums here, these wire strings keep the capitalised member spelling, so
    /// Warn is written as "Warn", not "warn".
    /// </summary>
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
}

[DataContract]
[JsonConverter(typeof(StringEnumConverter))]
public enum ServiceState
{
    [EnumMember(Value = "ok")]
    Ok,
    [EnumMember(Value = "invalid")]
    Invalid,
    [EnumMember(Value = "notConfigured")]
    NotConfigured
}
