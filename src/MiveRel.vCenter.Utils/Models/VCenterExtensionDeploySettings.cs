/*
 * Input for registering or updating the plugin extension: its identity, display texts, plugin URL
 * and certificate, plus the appliances to bind.
 */
namespace MiveRel.vCenter.Utils.Models;

/// <summary>
/// Plugin extension registration/update settings
/// </summary>
public class VCenterExtensionDeploySettings
{
    public string Id { get; set; }

    public string Version { get; set; }

    public string Company { get; set; }

    public string Description { get; set; }

    public string Summary { get; set; }

    public string AdminEmail { get; set; }

    public bool ShowInSolutionManager { get; set; }

    public string PluginUrl { get; set; }

    public string CertThumbprint { get; set; }

    /// <summary>
    /// Each item is one appliance to bind; it may be null or empty.
    /// </summary>
    public VCenterApplianceBindSettings[] Appliances { get; set; }
}
