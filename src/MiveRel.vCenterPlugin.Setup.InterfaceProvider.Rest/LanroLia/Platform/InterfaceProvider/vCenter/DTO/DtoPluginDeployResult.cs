/*
 * Returns the outcome of a plugin deployment as three URLs: the plugin, the appliance
 * documentation and the console. Each is serialized under a camel-case data member name.
 */
using LanroLia.DTO;
using System.Runtime.Serialization;

namespace LanroLia.Platform.InterfaceProvider.vCenter.DTO
{
    public class DtoPluginDeployResult : DtoBase
    {
        [DataMember(Name = "pluginUrl")]
        public string PluginUrl { get; set; }

        [DataMember(Name = "applianceDocumentationUrl")]
        public string ApplianceDocumentationUrl { get; set; }

        [DataMember(Name = "vsaConsoleUrl")]
        public string VsaConsoleUrl { get; set; }
    }
}
