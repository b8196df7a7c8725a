/*
 * Read-side view of a registered plugin extension, including heartbeat, plugin address,
 * multi-appliance flags and the appliances bound to it.
 */
namespace MiveRel.vCenter.Utils.Models;

/// <summary>
/// Registered plugin extension details
/// </summary>
public class VCenterExtensionInfo
{
    public string Version { get; set; }

    /// <summary>
    /// Null when no heartbeat time is known.
    /// </summary>
    public DateTime? LastHeartbeatTime { get; set; }

    public string Description { get; set; }

    public string Summary { get; set; }

    public string Thumbprint { get; set; }

    public string PluginIp { get; set; }

    public bool IsMultiApplianceSupport { get; set; }

    public bool IsMultiApplianceMode { get; set; }

    /// <summary>
    /// May be null; callers in the plugin service treat null as no appliances.
    /// </summary>
    public VCenterApplianceInfo[] Appliances { get; set; }
}
