using System.Runtime.Serialization;

namespace MiveRel.vCenter.Utils.Models;

/// <summary>
/// vCenter REST response envelope '{"value": ...}'
/// </summary>
[DataContract]
public class VCenterValueObject<T>
{
    [DataMember(Name = "value")]
    public T Value { get; set; }
}

/// <summary>
/// vCenter TLS certificate information
/// </summary>
[DataContract]
public class VCenterCertificateInfo
{
    [DataMember(Name = "thumbprint")]
    public string Thumbprint { get; set; }
}

/// <summary>
/// vCenter instance identifier passed to request a session clone ticket
/// </summary>
[DataContract]
public class VCenterGUID
{
    [DataMember(Name = "vc_guid")]
    public string GUID { get; set; }
}

/// <summary>
/// Session clone ticket
/// </summary>
[DataContract]
public class VCenterSessionTicket
{
    [DataMember(Name = "session_clone_ticket")]
    public string Ticket { get; set; }
}
