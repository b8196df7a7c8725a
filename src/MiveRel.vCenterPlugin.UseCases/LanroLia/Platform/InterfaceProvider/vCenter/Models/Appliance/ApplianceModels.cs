/*
 * Holds appliance data carriers mapped to JSON through DataMember names: a pair of change flags, a
 * login with its password, and a one-field operation result whose status uses the OperationStatus
 * strings.
 */
using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using LanroLia.Utils.JsonConverters;

namespace LanroLia.Platform.InterfaceProvider.vCenter.Models.Appliance;

[Serializable]
[DataContract]
public class ApplianceChanges
{
    [DataMember(Name = "timeZoneChanged")]
    public bool TimeZoneChanged { get; set; }

    [DataMember(Name = "managementInterface")]
    public bool ManagementInterfaceChanged { get; set; }
}

public class VCenterUser
{
    [DataMember(Name = "login")]
    public string Login { get; set; }

    /// <summary>
    /// Password goes through Base64PasswordConverter rather than being read and written as a plain
    /// JSON string.
    /// </summary>
    [DataMember(Name = "password")]
    [JsonConverter(typeof(Base64PasswordConverter))]
    public string Password { get; set; }
}

[Serializable]
[DataContract]
public class ShortOperationResult
{
    [DataMember(Name = "operation_status")]
    public OperationStatus Status {get;set;}
}
