/*
 * Holds vCenter-side models: the iSCSI identity of a block device used when creating VMFS
 * datastores, the plugin status values, and the session validation results. Each enum is exchanged
 * as its EnumMember string.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using LanroLia.Common.Data.Model;

namespace MiveRel.vCenterPlugin.InterfaceProvider.Rest.Models;

[DataContract]
public class VirtualDeviceModel
{
    [DataMember(Name = "iscsiAddress")]
    public string[] IscsiAddress { get; set; }

    [DataMember(Name = "targetIqn")]
    public string TargetIqn { get; set; }

    [DataMember(Name = "deviceSerial")]
    public string DeviceSerial { get; set; }
}

[JsonConverter(typeof(StringEnumConverter))]
[DataContract]
public enum EVCenterPluginStatus
{
    [EnumMember(Value = "notInstalled")]
    NotInstalled,
    [EnumMember(Value = "installed")]
    Installed,
    /// <summary>
    /// The member name differs from its wire form: VCenterUnavailable is read and written as
    /// "unavailable".
    /// </summary>
    [EnumMember(Value = "unavailable")]
    VCenterUnavailable
}

[JsonConverter(typeof(StringEnumConverter))]
[DataContract]
public enum ESessionValidationStatus
{
    /// <summary>
    /// Numbering starts at 1, so the default value 0 matches no member.
    /// </summary>
    [EnumMember(Value = "Ok")]
    Ok = 1,
    [EnumMember(Value = "Failed")]
    Failed = 2,
    [EnumMember(Value = "Expired")]
    Expired = 3,
    [EnumMember(Value = "InvalidData")]
    InvalidData = 4,
    [EnumMember(Value = "NoPrivileges")]
    NoPrivileges = 5
}
