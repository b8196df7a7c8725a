/*
 * Data contract of flags for which appliance settings changed, each serialised under the
 * camel-case name in its DataMember attribute.
 */
using System;
using System.Runtime.Serialization;

namespace MiveRel.vCenterPlugin.Common.Appliance.Models
{
    [Serializable]
    [DataContract]
    public class ApplianceChanges
    {
        [DataMember(Name = "timeZoneChanged")]
        public bool TimeZoneChanged { get; set; } = false;

        [DataMember(Name = "managementInterface")]
        public bool ManagementInterfaceChanged { get; set; } = false;

        /// <summary>
        /// Holds the interface IP as a string under "managementInterfaceIp", while its neighbours
        /// are booleans.
        /// </summary>
        [DataMember(Name = "managementInterfaceIp")]
        public string? ManagementInterface { get; set; } = null;

        [DataMember(Name = "applianceName")]
        public bool ApplianceNameChanged { get; set; } = false;
    }
}
