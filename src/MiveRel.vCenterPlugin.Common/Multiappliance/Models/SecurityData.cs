/*
 * Carries the cluster certificate, its private key, the CA certificate and the CA key as text
 * bodies. GetCertificateFromCluster receives it from the master and builds one PemCertificate from
 * each certificate and key pair.
 */
using LanroLia.Common.Data.Model;

using System.Runtime.Serialization;

namespace MiveRel.vCenterPlugin.Common.Multiappliance.Models
{
    [DataContract]
    public class ClusterSecurityData : LanroLia.Common.Data.Model.ModelObject
    {
        [DataMember(Name = "certBody")]
        public string Certificate { get; set; } = null!;

        [DataMember(Name = "keyBody")]
        public string Key { get; set; } = null!;

        [DataMember(Name = "certCABody")]
        public string CertificateCA { get; set; } = null!;

        [DataMember(Name = "keyCABody")]
        public string KeyCA { get; set; } = null!;
    }
}
