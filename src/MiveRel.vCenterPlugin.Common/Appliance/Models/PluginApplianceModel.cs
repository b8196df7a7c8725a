/*
 * Describes plugin appliances. PluginAppliance is a data contract with public fields for address,
 * identity, owning vCenter and priority. PluginApplianceType holds type strings and tests for the
 * root type.
 */
using System.Runtime.Serialization;

namespace MiveRel.vCenterPlugin.Common.Appliance.Models
{
    public enum PluginAppliancePriority
    {
        /// <summary>
        /// Auto is 0, Lowest is 10, High is 200.
        /// </summary>
        AppliancePriorityAuto = 0,
        AppliancePriorityLowest = 10,
        AppliancePriorityHigh = 200
    }

    public static class PluginApplianceType
    {
        /// <summary>
        /// An appliance with no type uses the empty string.
        /// </summary>
        public const string ApplianceTypeUndefined = "";
        public const string ApplianceTypeRoot = "ROOT-APPLIANCE";

        public static bool IsRootAppliance(PluginAppliance appliance)
        {
            // A null appliance yields a null Type, which never equals the constant, so the result
            // is false. The match is ordinal and case-sensitive.
            return appliance?.Type == ApplianceTypeRoot;
        }
    }

    [DataContract]
    public class PluginAppliance
    {
        [DataMember(Name = "ip")]
        public string Ip;

        [DataMember(Name = "thumbprint")]
        public string Thumbprint;

        [DataMember(Name = "url")]
        public string Url;

        [DataMember(Name = "type")]
        public string Type;

        [DataMember(Name = "name")]
        public string Name;

        [DataMember(Name = "description")]
        public string Description;

        [DataMember(Name = "vCenter")]
        public string vCenter;

        [DataMember(Name = "priority")]
        public int Priority;
    }
}
