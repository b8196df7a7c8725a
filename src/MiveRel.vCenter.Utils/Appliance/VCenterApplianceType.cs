/*
 * Parses and builds the colon-separated appliance type strings. Parsing a value without the prefix
 * gives an object flagged as invalid, and IsValid also requires a non-blank UID. ApplianceIp is
 * never read from or written to the string.
 */
namespace MiveRel.vCenter.Utils.Appliance;

/// <summary>
/// Appliance identity kept as the extension server item type value: 'appliance:{uid}:{name}:{version}'
/// (e.g. 'appliance:uid:MiveRel VSAN:101')
/// </summary>
public class VCenterApplianceType
{
    public const string APPLIANCE_TYPE_PREFIX = "appliance";
    private const char SEPARATOR = ':';

    /// <summary>
    /// Set only by ParseApplianceTypeValue, so that object stays invalid even if a UID is assigned
    /// later.
    /// </summary>
    private bool _notApplianceType;

    public string ApplianceUID { get; set; }

    public string ApplianceName { get; set; }

    public string ApplianceVersion { get; set; }

    public string ApplianceIp { get; set; }

    public static bool IsApplianceType(string typeValue) =>
        typeValue != null && typeValue.StartsWith(APPLIANCE_TYPE_PREFIX + SEPARATOR, StringComparison.Ordinal);

    public static VCenterApplianceType ParseApplianceTypeValue(string typeValue)
    {
        var result = new VCenterApplianceType();
        if (!IsApplianceType(typeValue))
        {
            result._notApplianceType = true;
            return result;
        }

        // For example, "appliance:u1:My:Name:101" splits into 5 parts: UID "u1", name "My:Name",
        // version "101". With 3 parts there is no version, and with 2 parts only the UID is set.
        var parts = typeValue.Split(SEPARATOR);
        result.ApplianceUID = parts[1];
        if (parts.Length > 2)
        {
            // the name is everything between uid and version
            result.ApplianceName = parts.Length > 3 ? string.Join(SEPARATOR, parts[2..^1]) : parts[2];
        }
        if (parts.Length > 3)
        {
            result.ApplianceVersion = parts[^1];
        }

        return result;
    }

    public bool IsValid() =>
        !_notApplianceType && !string.IsNullOrEmpty(ApplianceUID?.Trim());

    /// <summary>
    /// Missing fields become empty segments, so parsing "appliance:u1" and writing it back gives
    /// "appliance:u1::".
    /// </summary>
    public string ToApplianceTypeValue() =>
        string.Join(SEPARATOR, APPLIANCE_TYPE_PREFIX, ApplianceUID ?? "", ApplianceName ?? "", ApplianceVersion ?? "");
}
