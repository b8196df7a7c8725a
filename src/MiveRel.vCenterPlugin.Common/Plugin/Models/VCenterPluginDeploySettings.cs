/*
 * Data contracts for a vCenter plugin deployment. VCenterPluginDeploySettings carries the plugin's
 * id, version, text fields, IP, manifest URL and certificate thumbprint, along with the
 * appliance's URL, thumbprint, uid and name. VCenterPluginDeployResult carries the vCenter
 * version, guid and certificate thumbprint, together with the plugin IP.
 */
using System.Runtime.Serialization;

namespace MiveRel.vCenterPlugin.Common.Plugin.Models
{
    [DataContract]
    public class VCenterPluginDeployResult
    {
        /// <summary>
        /// The "= null!" initializers only silence nullable warnings, so each property is still
        /// null until it is set.
        /// </summary>
        [DataMember(Name = "vCenterVersion")]
        public string VCenterVersion { get; set; } = null!;

        [DataMember(Name = "vCenterGuid")]
        public string VCenterGuid { get; set; } = null!;

        [DataMember(Name = "vCenterThmb")]
        public string VCenterCertThumbprint { get; set; } = null!;

        [DataMember(Name = "pluginIp")]
        public string PluginIp { get; set; } = null!;
    }


    /// <summary>
    /// Members are public fields rather than properties, and each is written under the key named in
    /// its DataMember attribute.
    /// </summary>
    [DataContract]
    public class VCenterPluginDeploySettings
    {
        [DataMember(Name = "id")]
        public string Id;

        [DataMember(Name = "version")]
        public string Version;

        [DataMember(Name = "company")]
        public string Company;

        [DataMember(Name = "description")]
        public string Description;

        [DataMember(Name = "summary")]
        public string Summary;

        /// <summary>
        /// Both contracts use the key "pluginIp", so the plugin IP has the same name in the
        /// settings and in the result.
        /// </summary>
        [DataMember(Name = "pluginIp")]
        public string PluginIp;

        [DataMember(Name = "manifestUrl")]
        public string PluginManifestUrl;

        [DataMember(Name = "thumbprint")]
        public string PluginCertThumbprint;

        [DataMember(Name = "adminEmail")]
        public string AdminEmail;

        [DataMember(Name = "vct")]
        public string Vct;

        [DataMember(Name = "applianceUrl")]
        public string ApplianceUrl;

        [DataMember(Name = "applianceThumbprint")]
        public string ApplianceCertThumbprint;

        [DataMember(Name = "applianceUid")]
        public string ApplianceUid;

        [DataMember(Name = "applianceName")]
        public string ApplianceName;
    }
}
