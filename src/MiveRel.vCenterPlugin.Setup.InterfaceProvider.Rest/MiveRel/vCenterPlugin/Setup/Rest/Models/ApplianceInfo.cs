/*
 * Model reporting whether an appliance is configured and its endpoint, which serializes as
 * "applianceEndpoint".
 */
using System.Runtime.Serialization;
using LanroLia.Common.Data.Model;

namespace MiveRel.vCenterPlugin.Setup.Rest.Models
{
    public class ApplianceInfo : ModelObject
    {
        [DataMember(Name = "applianceConfigured")]
        public bool ApplianceConfigured { get; set; }

        [DataMember(Name = "applianceEndpoint")]
        public string Endpoint { get; set; }
    }
}
