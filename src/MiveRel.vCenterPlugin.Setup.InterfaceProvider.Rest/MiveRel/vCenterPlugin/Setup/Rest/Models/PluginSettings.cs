/*
 * Plugin settings that hold only the plugin IP, serialized as "pluginIp".
 */
using System.Runtime.Serialization;

namespace MiveRel.vCenterPlugin.Setup.Rest.Models
{
    [DataContract]
    public class PluginSettings
    {
        [DataMember(Name = "pluginIp")]
        public string PluginIp { get; set; }
    }
}
