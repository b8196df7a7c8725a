/*
 * Reports whether the appliance is configured, along with its endpoint. Endpoint is serialized
 * under the name applianceEndpoint instead of its property name.
 */
using LanroLia.Common.Data.Model;
using System.Runtime.Serialization;

namespace LanroLia.Platform.InterfaceProvider.vCenter.Models
{
    public class ApplianceInfo : ModelObject
    {
        [DataMember(Name = "applianceConfigured")]
        public bool ApplianceConfigured { get; set; }

        [DataMember(Name = "applianceEndpoint")]
        public string Endpoint { get; set; }
    }
}
