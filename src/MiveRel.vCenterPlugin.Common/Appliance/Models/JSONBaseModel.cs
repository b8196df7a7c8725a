/*
 * Small shared JSON models: a status-only operation result, its success or failed enum, and a
 * vCenter login and password pair.
 */
using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;

namespace MiveRel.vCenterPlugin.Common.Appliance.Models
{
    [Serializable]
    [DataContract]
    public class ShortOperationResult
    {
        /// <summary>
        /// With StringEnumConverter on OperationStatus, this is written as "success" or "failed".
        /// </summary>
        [DataMember(Name = "operation_status")]
        public OperationStatus Status { get; set; }
    }

    [DataContract]
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum OperationStatus
    {
        [EnumMember(Value = "success")]
        Success,

        [EnumMember(Value = "failed")]
        Failed
    }

    public class VCenterUser
    {
        [DataMember(Name = "login")]
        public string Login { get; set; }

        [DataMember(Name = "password")]
        [Newtonsoft.Json.JsonConverter(typeof(LanroLia.Utils.JsonConverters.Base64PasswordConverter))]
        public string Password { get; set; }
    }
}
