/*
 * Input naming the plugin IP and an optional secondary-setup flag. SecondarySetup is nullable, so
 * an absent value stays null rather than becoming false.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace MiveRel.vCenterPlugin.Setup.Rest.Models
{
    [DataContract]
    public class PluginInterfaceSettings
    {
        [DataMember(Name = "pluginIp")]
        public string PluginIp { get; set; }

        [DataMember(Name = "secondarySetup")]
        public bool? SecondarySetup { get; set; }
    }
}
