/*
 * Data contract of the appliance environment reply: version, service state, node id, description
 * and the plugin setup endpoint, mapped from camelCase JSON keys.
 */
using System.Runtime.Serialization;

namespace MiveRel.vCenterPlugin.Common.Appliance.Models
{
    /// <summary>
    /// Appliance environment, answered by the console service (GET api/v1)
    /// </summary>
    [DataContract]
    public class EnvironmentInfo
    {
        [DataMember(Name = "version")]
        public string Version { get; set; }

        /// <summary>
        /// The plugin service copies this into PluginApplianceHealthInfo.State.
        /// </summary>
        [DataMember(Name = "state")]
        public ServiceState State { get; set; }

        [DataMember(Name = "nodeId")]
        public string NodeId { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }

        /// <summary>
        /// Key uses the mixed-case "vCenterPluginSetupEndpoint" exactly as sent.
        /// </summary>
        [DataMember(Name = "vCenterPluginSetupEndpoint")]
        public string VCenterPluginSetupEndpoint { get; set; }
    }
}
