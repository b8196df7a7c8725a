/*
 * Holds the plugin's and the vCenter's registration details as one persisted DTO, with the bound
 * appliance's details nested in a separate DTO.
 */
using LanroLia.DTO;
using LanroLia.Utils;

namespace MiveRel.vCenter.Utils.DTO;

/// <summary>
/// Plugin registration data kept in the local persist storage
/// </summary>
public class DtoPluginRegistrationInfo : DtoBase
{
    public string PluginIP { get; set; }

    public string PluginEndpoint { get; set; }

    public string PluginThumbprint { get; set; }

    public string PluginVersion { get; set; }

    public string VsaVersion { get; set; }

    public string VCenterIP { get; set; }

    /// <summary>
    /// Other addresses of the same vCenter, kept beside the primary VCenterIP; may be null when
    /// none are stored.
    /// </summary>
    public string[] VCenterAltIP { get; set; }

    public string VCenterFQDN { get; set; }

    /// <summary>
    /// Tells whether VCenterFQDN should be used instead of VCenterIP when both are present.
    /// </summary>
    public bool VCenterPreferFqdn { get; set; }

    public string VCenterGUID { get; set; }

    public string VCenterVersion { get; set; }

    public string VCenterThumbprint { get; set; }

    public string VCenterLogin { get; set; }

    /// <summary>
    /// The only property in this file marked with the Encrypted attribute; the login above it is
    /// not marked.
    /// </summary>
    [Encrypted]
    public string VCenterPassword { get; set; }

    /// <summary>
    /// Nested record of the single appliance bound to this plugin registration; null when no
    /// appliance data is stored.
    /// </summary>
    public DtoPluginApplianceRegistrationInfo Appliance { get; set; }
}

/// <summary>
/// Registration data of the appliance bound to the plugin
/// </summary>
public class DtoPluginApplianceRegistrationInfo : DtoBase
{
    public string ApplianceIP { get; set; }

    public string ApplianceName { get; set; }

    public string ApplianceVersion { get; set; }

    public string ApplianceUid { get; set; }

    public string ApplianceCertThumbprint { get; set; }
}
