namespace LanroLia.Common.Security
{
    public static class OpenSSLHelper
    {
        /// <summary>The folder of the appliance certificate store.</summary>
        public static string CertificateStorePath { get; private set; }

        public static void SetCertificateStorePath(string path)
        {
            CertificateStorePath = path;
        }
    }
}
