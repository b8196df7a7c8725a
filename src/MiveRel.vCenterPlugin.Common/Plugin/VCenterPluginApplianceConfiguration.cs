namespace MiveRel.vCenterPlugin.Common.Plugin
{
    public class VCenterPluginApplianceConfiguration
    {
        /// <summary>
        /// The used by the Distributor for requests or updates
        /// </summary>
        public string ApplianceIP { get; set; }

        /// <summary>
        /// The appliance name, referring to config "system.host_name"
        /// </summary>
        public string ApplianceName { get; set; }

        /// <summary>
        /// Appliance version
        /// </summary>
        public string ApplianceVersion { get; set; }

        /// <summary>
        /// Appliance random ID
        /// On Linux version - VSA instanceID
        /// </summary>
        public string ApplianceUid { get; set; }

        /// <summary>
        /// Appliance certificate thubprint
        /// </summary>
        public string ApplianceCertThumbprint { get; set; }
    }
}
