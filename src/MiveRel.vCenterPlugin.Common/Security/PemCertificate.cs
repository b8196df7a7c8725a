/*
 * Holds a PEM certificate and its private key as text, handed out as strings, ASCII bytes or a
 * certificate object.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace MiveRel.vCenterPlugin.Common.Security;

public class PemCertificate
{
    private string _pemCertificate;
    private string _pemKey;

    public PemCertificate(string pemCert, string pemKey)
    {
        _pemCertificate = pemCert;
        _pemKey = pemKey;

        // Building and at once disposing a certificate makes the constructor throw if the text
        // cannot form a certificate with its key.
        using (var cert = X509Certificate2.CreateFromPem(_pemCertificate, _pemKey))
        {
            // pass
        }
    }

    public string CertificatePem => _pemCertificate;
    public string PrivateKeyPem => _pemKey;
    /// <summary>
    /// Each read builds a new certificate object that the caller owns.
    /// </summary>
    public X509Certificate2 Certificate => X509Certificate2.CreateFromPem(_pemCertificate, _pemKey);
    public byte[] PrivateKeyPemBytes => Encoding.ASCII.GetBytes(_pemKey);
    public byte[] CertificatePemBytes => Encoding.ASCII.GetBytes(_pemCertificate);
}
