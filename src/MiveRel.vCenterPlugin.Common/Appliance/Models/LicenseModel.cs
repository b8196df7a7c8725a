/*
 * License data exchanged as JSON. GeneralLicenseType and LicenseState are written as lowercase
 * strings through their EnumMember values. LicenseFlags carries one boolean per feature.
 * LicenseServiceInfo gathers status, identity, capacity and flags. Its strings default to empty,
 * its list to empty and Flags to a new object, so a fresh instance, or one whose JSON omits a key,
 * never reads null there unless the JSON sends null.
 */
using Newtonsoft.Json;
using LanroLia.Utils.Serialization.Json.Converters;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MiveRel.vCenterPlugin.Common.Appliance.Models
{
    [DataContract]
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum GeneralLicenseType
    {
        [EnumMember(Value = "unlicensed")]
        Unlicensed,

        [EnumMember(Value = "free")]
        Free,

        [EnumMember(Value = "trial")]
        Trial,

        [EnumMember(Value = "paid")]
        Paid
    };

    [DataContract]
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum LicenseState
    {
        [EnumMember(Value = "none")]
        None,

        [EnumMember(Value = "free")]
        Free,

        [EnumMember(Value = "trial")]
        Trial,

        [EnumMember(Value = "licensed")]
        Licensed
    };

    [DataContract]
    public class LicenseFlags
    {
        [DataMember(Name = "fileServicesAllowed")]
        public bool FileServicesAllowed { get; set; }
        [DataMember(Name = "vcenterPluginAllowed")]
        public bool VcenterPluginAllowed { get; set; }
        [DataMember(Name = "backupRepoAllowed")]
        public bool BackupRepoAllowed { get; set; }
        /// <summary>
        /// Serialized data uses the key swVsanAllowed. Code uses the property name as it stands.
        /// </summary>
        [DataMember(Name = "swVsanAllowed")]
        public bool SwVsanfAllowed { get; set; }
        [DataMember(Name = "spdkNvmfAllowed")]
        public bool SpdkNvmfAllowed { get; set; }
    }

    [DataContract]
    public class LicenseServiceInfo
    {
        [DataMember(Name = "status")]
        public string Status { get; set; } = string.Empty;
        [DataMember(Name = "licenseType")]
        public string LicenseType { get; set; } = string.Empty;
        [DataMember(Name = "productName")]
        public string ProductName { get; set; } = string.Empty;
        [DataMember(Name = "licenseInstalled")]
        public bool LicenseInstalled { get; set; }
        [DataMember(Name = "licenseFree")]
        public bool LicenseFree { get; set; }
        [DataMember(Name = "licenseTrial")]
        public bool LicenseTrial { get; set; }
        /// <summary>
        /// Plain int with no range check, so the service's value is kept as sent.
        /// </summary>
        [DataMember(Name = "trialDaysLeft")]
        public int TrialDaysLeft { get; set; }
        /// <summary>
        /// The collection expression creates an empty List&lt;string&gt;.
        /// </summary>
        [DataMember(Name = "features")]
        public List<string> Features { get; set; } = [];
        [DataMember(Name = "licenseTypeNumber")]
        public int LicenseTypeNumber { get; set; }
        /// <summary>
        /// Kept as a plain string, not the GeneralLicenseType enum, so any value the service sends
        /// is stored without enum parsing.
        /// </summary>
        [DataMember(Name = "generalLicenseType")]
        public string GeneralLicenseType { get; set; } = string.Empty;
        [DataMember(Name = "licensedPlugins")]
        public string LicensedPlugins { get; set; } = string.Empty;
        [DataMember(Name = "licenseID")]
        public string LicenseID { get; set; } = string.Empty;
        [DataMember(Name = "activeLicenseCount")]
        public int ActiveLicenseCount { get; set; }
        [DataMember(Name = "userName")]
        public string UserName { get; set; } = string.Empty;
        [DataMember(Name = "organization")]
        public string Organization { get; set; } = string.Empty;
        [DataMember(Name = "machineID")]
        public string MachineID { get; set; } = string.Empty;
        /// <summary>
        /// These capacity keys use snake_case, unlike the camelCase keys around them. Values are
        /// long.
        /// </summary>
        [DataMember(Name = "licensed_capacity")]
        public long LicensedCapacity { get; set; }
        [DataMember(Name = "used_capacity")]
        public long UsedCapacity { get; set; }
        [DataMember(Name = "used_miverel_vsan_capacity")]
        public long UsedMiverelVsanCapacity { get; set; }
        [DataMember(Name = "unlimitedPlugins")]
        public string UnlimitedPlugins { get; set; } = string.Empty;
        [DataMember(Name = "serversPerLicense")]
        public int ServersPerLicense { get; set; }
        /// <summary>
        /// A new LicenseFlags has every flag false, so an absent "flags" key means no feature is
        /// allowed.
        /// </summary>
        [DataMember(Name = "flags")]
        public LicenseFlags Flags { get; set; } = new LicenseFlags();

        /// <summary>
        /// Nullable, so a missing expiration stays null. Reading and writing go through the custom
        /// JsonDateTimeConverter.
        /// </summary>
        [JsonConverter(typeof(JsonDateTimeConverter))]
        [DataMember(Name = "expirationDate")]
        public DateTime? ExpirationDate { get; set; }
    };
}
