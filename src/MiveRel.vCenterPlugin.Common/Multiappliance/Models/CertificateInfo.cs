/*
 * Holds a certificate thumbprint and its expiry time, and the DataMember names set the keys they
 * are serialized under.
 */
using System;

namespace MiveRel.vCenterPlugin.Common.Multiappliance.Models
{
    public class CertificateInfo : LanroLia.Common.Data.Model.ModelObject
    {
        [System.Runtime.Serialization.DataMember(Name = "certThumbrint")]
        public string Thumbprint { get; set; } = null!;

        [System.Runtime.Serialization.DataMember(Name = "valid_until")]
        public System.DateTime ValidUntil { get; set; }
    }
}
