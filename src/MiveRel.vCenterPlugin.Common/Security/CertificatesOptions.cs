namespace MiveRel.vCenterPlugin.Common.Security;

public class CertificatesOptions
{
    /// <summary>
    /// https (httpsCertFile.crt)
    /// </summary>
    public string? HttpsCertPath { get; set; }

    /// <summary>
    /// https (httpsCertFile.key)
    /// </summary>
    public string? HttpsPrivateKeyPath { get; set; }

    /// <summary>
    /// https (ca)
    /// </summary>
    public string? HttpsCACertPath { get; set; }

    /// <summary>
    /// https (ca)
    /// </summary>
    public string? HttpsCAPrivateKeyPath { get; set; }

    /// <summary>
    /// Cluster (cluster_cert.crt)
    /// </summary>
    public string? ClusterCertPath { get; set; }

    /// <summary>
    /// Cluster (key)
    /// </summary>
    public string? ClusterPrivateKeyPath { get; set; }

    /// <summary>
    /// Cluster (ca)
    /// </summary>
    public string? ClusterCertCAPath { get; set; }

    /// <summary>
    /// Cluster (ca)
    /// </summary>
    public string? ClusterPrivateKeyCAPath { get; set; }


    /// <summary>
    /// Generate certificate on startup if no certificate found. 
    /// Plugin certificates are required for cluster sync and plugin API, default value is 'false'
    /// </summary>
    public bool GenerateClusterCertificate { get; set; }

    /// <summary>
    /// Generate certificate on startup if no certificate found. 
    /// Default value is 'false'
    /// </summary>
    public bool GenerateHttpsCertificate { get; set; }
}
