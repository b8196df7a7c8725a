/*
 * Request body for creating an event. SeverityType and SourceType have one value each, and
 * EntityType has two; all are written as their EnumMember strings. EventCreateParams marks all
 * five members with DataAnnotations Required for validators to check.
 */
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace MiveRel.vCenterPlugin.Common.Appliance.Models.Requests
{
    [DataContract]
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum SeverityType
    {
        [EnumMember(Value = "info")]
        Info
    };

    [DataContract]
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum SourceType
    {
        [EnumMember(Value = "vCenterPlugin")]
        VCenterPlugin
    };

    [DataContract]
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum EntityType
    {
        [EnumMember(Value = "vCenterPlugin")]
        vCenterPlugin,

        [EnumMember(Value = "vCenterUser")]
        vCenterUser
    };

    [System.Serializable]
    [DataContract]
    public class EventCreateParams
    {
        /// <summary>
        /// Required only rejects null. A non-nullable enum is never null, so these checks always
        /// pass and default to value 0.
        /// </summary>
        [Required]
        [DataMember(Name = "severity")]
        public SeverityType Severity { get; set; }

        [Required]
        [DataMember(Name = "source")]
        public SourceType Source { get; set; }

        [Required]
        [DataMember(Name = "entity")]
        public EntityType Entity { get; set; }

        /// <summary>
        /// By default Required also rejects empty or whitespace strings, since AllowEmptyStrings is
        /// false.
        /// </summary>
        [Required]
        [DataMember(Name = "entityName")]
        public string EntityName { get; set; }

        [Required]
        [DataMember(Name = "description")]
        public string Description { get; set; }
    }
}
