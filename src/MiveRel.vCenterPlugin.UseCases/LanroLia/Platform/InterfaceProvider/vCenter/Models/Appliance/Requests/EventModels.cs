/*
 * Describes the body for creating an event, plus the enums its first three fields take. Each
 * property is marked Required for DataAnnotations validation, and each enum is converted to and
 * from its EnumMember string, such as "vCenterPlugin". SeverityType and SourceType have one named
 * value each: "info" and "vCenterPlugin".
 */
using System;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace LanroLia.Platform.InterfaceProvider.vCenter.Models.Appliance.Requests;

/// <summary>
/// The three enum properties are value types, so Required never rejects them. For example, a body
/// without "severity" still deserializes to Info, the zero member.
/// </summary>
[Serializable]
[DataContract]
public class EventCreateParams
{
    /// <example>info</example>
    [DataMember(Name = "severity")]
    [Required]
    public SeverityType Severity { get; set; }

    /// <example>vCenterPlugin</example>
    [DataMember(Name = "source")]
    [Required]
    public SourceType Source { get; set; }

    /// <example>vCenterPlugin</example>
    [DataMember(Name = "entity")]
    [Required]
    public EntityType Entity { get; set; }

    [DataMember(Name = "entityName")]
    [Required]
    public string EntityName { get; set; }

    [DataMember(Name = "description")]
    [Required]
    public string Description { get; set; }
}

[DataContract]
[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
public enum SeverityType
{
    [EnumMember(Value = "info")]
    Info
}

[DataContract]
[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
public enum SourceType
{
    [EnumMember(Value = "vCenterPlugin")]
    VCenterPlugin
}

[DataContract]
[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
public enum EntityType
{
    [EnumMember(Value = "vCenterPlugin")]
    vCenterPlugin,
    [EnumMember(Value = "vCenterUser")]
    vCenterUser
}
