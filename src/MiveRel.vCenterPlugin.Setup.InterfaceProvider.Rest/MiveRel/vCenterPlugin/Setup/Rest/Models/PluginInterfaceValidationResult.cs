/*
 * Outcome of checking a plugin interface: the accepted IP under "ip" and a status enum under
 * "status".
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using MiveRel.vCenterPlugin.Setup.Rest.DTO;

namespace MiveRel.vCenterPlugin.Setup.Rest.Models
{
    [DataContract]
    public class PluginInterfaceValidationResult
    {
        [DataMember(Name = "ip")]
        public string ValidIpAddress { get; set; }

        /// <summary>
        /// StringEnumConverter writes the status as its member name instead of its numeric value.
        /// </summary>
        [DataMember(Name = "status")]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public PluginInterfaceValidationStatus Status { get; set; }
    }
}
