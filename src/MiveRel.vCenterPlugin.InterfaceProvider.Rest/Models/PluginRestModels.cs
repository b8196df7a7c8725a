using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using MiveRel.vCenterPlugin.Common.Appliance.Models;

namespace MiveRel.vCenterPlugin.InterfaceProvider.Rest.Models
{
    /// <summary>
    /// Result of the vCenter UI session validation
    /// </summary>
    [DataContract]
    public class VCenterSessionValidationResult
    {
        [DataMember(Name = "status")]
        [JsonConverter(typeof(StringEnumConverter))]
        public ESessionValidationStatus Status { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }

        [DataMember(Name = "user")]
        public string User { get; set; }

        [DataMember(Name = "tokenExpirationTimeUTC")]
        public DateTime? TokenExpirationTimeUTC { get; set; }
    }

    /// <summary>
    /// Health of an appliance bound to the plugin
    /// </summary>
    [DataContract]
    public class PluginApplianceHealthInfo
    {
        [DataMember(Name = "ip")]
        public string Ip { get; set; }

        [DataMember(Name = "uid")]
        public string Uid { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "version")]
        public string Version { get; set; }

        /// <summary>
        /// The appliance is bound to the plugin in vCenter
        /// </summary>
        [DataMember(Name = "isBound")]
        public bool IsBound { get; set; }

        /// <summary>
        /// The appliance console answers
        /// </summary>
        [DataMember(Name = "isAvailable")]
        public bool IsAvailable { get; set; }

        [DataMember(Name = "state")]
        public ServiceState? State { get; set; }
    }

    /// <summary>
    /// Plugin appliances configuration passed with the change notifications
    /// </summary>
    [DataContract]
    public class PluginConfiguration
    {
        [DataMember(Name = "appliances")]
        public List<PluginAppliance> Appliances { get; set; }
    }
}
