namespace MiveRel.vCenterPlugin.Common.Plugin
{
    using MiveRel.vCenter.Utils;

    /// <summary>
    /// Represents plugin configuration which might be unaccessible 
    /// by AD LDAP query path
    /// </summary>
    public class VCenterPluginConfiguration
    {
        /// <summary>
        /// VSA version
        /// </summary>
        public string VsaVersion { get; set; }

        /// <summary>
        /// Plugin certificate thumbprint
        /// </summary>
        public string PluginThumbprint { get; set; }

        /// <summary>
        /// Plugin endpoint 'https://IP:port'
        /// </summary>
        public string PluginEndpoint { get; set; }

        /// <summary>
        /// Plugin IP
        /// </summary>
        public string PluginIP { get; set; }

        /// <summary>
        /// Plugin version
        /// </summary>
        public string PluginVersion { get; set; }

        /// <summary>
        /// The vSphere configuration
        /// </summary>
        public VCenterConfiguration VCenter { get; set; }

        /// <summary>
        /// The custom appliance config
        /// </summary>
        public VCenterPluginApplianceConfiguration Appliance { get; set; }
    }
}
