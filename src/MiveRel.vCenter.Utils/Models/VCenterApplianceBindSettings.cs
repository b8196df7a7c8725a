namespace MiveRel.vCenter.Utils.Models;

/// <summary>
/// Settings to bind (register) an appliance within the plugin extension or to identify a bound one
/// </summary>
public class VCenterApplianceBindSettings
{
    public string Ip { get; set; }

    public string Url { get; set; }

    public string Uid { get; set; }

    public string Name { get; set; }

    public string Version { get; set; }

    public string CertThumbprint { get; set; }

    public string Company { get; set; }

    public string AdminEmail { get; set; }

    public string Description { get; set; }

    public string Summary { get; set; }
}
