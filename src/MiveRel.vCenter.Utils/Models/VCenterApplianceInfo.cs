/*
 * Data contract of one appliance entry in the plugin extension, serialized with lowercase keys.
 * The certificate thumbprint is written under "thumbprint", and State carries the ApplianceState
 * value.
 */
using System.Runtime.Serialization;

namespace MiveRel.vCenter.Utils.Models;

/// <summary>
/// Appliance registered within the plugin extension (one extension server item)
/// </summary>
[DataContract]
public class VCenterApplianceInfo
{
    [DataMember(Name = "ip")]
    public string Ip { get; set; }

    [DataMember(Name = "url")]
    public string Url { get; set; }

    [DataMember(Name = "uid")]
    public string Uid { get; set; }

    [DataMember(Name = "name")]
    public string Name { get; set; }

    [DataMember(Name = "version")]
    public string Version { get; set; }

    [DataMember(Name = "thumbprint")]
    public string CertThumbprint { get; set; }

    /// <summary>
    /// ToAppliance in VCenterExtensions always sets this to READY.
    /// </summary>
    [DataMember(Name = "state")]
    public ApplianceState State { get; set; }
}
