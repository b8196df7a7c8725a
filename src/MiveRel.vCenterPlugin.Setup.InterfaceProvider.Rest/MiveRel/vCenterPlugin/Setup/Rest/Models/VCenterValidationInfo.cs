/*
 * Result of validating a vCenter: the reported thumbprint and an ErrorModel under "error".
 */
using System.Runtime.Serialization;
using LanroLia.Common.Data.Model.Platform;

namespace MiveRel.vCenterPlugin.Setup.Rest.Models
{
    [DataContract]
    public class VCenterValidationInfo
    {
        [DataMember(Name = "thumbprint")]
        public string Thumbprint { get; set; }


        [DataMember(Name = "error")]
        public ErrorModel Error { get; set; }
    }
}
