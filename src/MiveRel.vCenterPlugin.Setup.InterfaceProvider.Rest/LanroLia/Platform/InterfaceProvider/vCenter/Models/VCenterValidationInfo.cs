/*
 * Pairs a thumbprint with an ErrorModel under the contract names thumbprint and error. Both are
 * reference types, so either one may be left null in a given result.
 */
using LanroLia.Common.Data.Model.Platform;
using System.Runtime.Serialization;

namespace LanroLia.Platform.InterfaceProvider.vCenter.Models
{
    [DataContract]
    public class VCenterValidationInfo
    {
        [DataMember(Name = "thumbprint")]
        public string Thumbprint
        {
            get;
            set;
        }

        [DataMember(Name = "error")]
        public ErrorModel Error
        {
            get;
            set;
        }
    }
}
