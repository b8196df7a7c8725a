/*
 * Reads and replaces four certificate and key file pairs: HTTPS, HTTPS CA, cluster and cluster CA,
 * at paths taken from the options or from built-in defaults. Each getter reads its pair from disk
 * on every call. After logging, it returns null when a path is empty, a file is missing or the
 * pair cannot form a certificate. Replacing the cluster pairs backs up the current files and
 * writes the new ones. It then checks that both pairs load, and either deletes the backups or
 * copies them back.
 */
using LanroLia.Common.Configuration;
using LanroLia.Common.Log;
using MiveRel.vCenterPlugin.Common.Utils;
using System;
using System.IO;
using NLog;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace MiveRel.vCenterPlugin.Common.Security;

public class PluginCertificateStore
{
    #region Constants
    
    // https
    private const string CONSOLE_WEB_CERT_PATH   = "/etc/ssl/certs/miverel/san_and_nas_web_server.crt";
    private const string CONSOLE_WEB_KEY_PATH    = "/etc/ssl/private/san_and_nas_web_server.key";
    private const string CONSOLE_WEB_CA_CERT_PATH = "/usr/local/share/ca-certificates/miverel_ca.crt";
    private const string CONSOLE_WEB_CA_KEY_PATH  = "/etc/ssl/private/miverel_ca.key";
    
    // plugin
    private const string PLUGIN_CERT_PATH    = "/etc/ssl/certs/miverel/san_and_nas_web_server_plugin.crt";
    private const string PLUGIN_CERT_KEY_PATH  = "/etc/ssl/private/san_and_nas_web_server_plugin.key";
    private const string PLUGIN_CERT_CA_PATH   = "/usr/local/share/ca-certificates/miverel_ca_plugin.crt";
    private const string PLUGIN_CERT_CA_KEY_PATH = "/etc/ssl/private/miverel_ca_plugin.key";

    /// <summary>
    /// Shared by all instances; in this class only failures are logged.
    /// </summary>
    private static readonly ILogger Log = PlatformLogManager.GetDefaultLogger("CertificateStore");

    #endregion
    
    /// <summary>
    /// Fixed at construction; every getter and the update method resolve their paths through it.
    /// </summary>
    private readonly CertificatesOptions _certOptions;

    /// <summary>
    /// generates backup file path 
    /// </summary>
    /// <param name="filePath">File path</param>
    /// <returns>Backup file path</returns>
    private static string BackupPath(string filePath)
    {
        // Backups sit beside the file, so a later backup of the same file overwrites the earlier
        // one.
        return filePath + ".bkp";
    }

    /// <summary>
    /// Both generate flags default to false; every call returns a new, independent options object.
    /// </summary>
    public static CertificatesOptions GetDefaultCertificatesOptions()
    {
        return new CertificatesOptions()
        {
            ClusterCertPath = PLUGIN_CERT_PATH,
            ClusterPrivateKeyPath = PLUGIN_CERT_KEY_PATH,
            ClusterCertCAPath = PLUGIN_CERT_CA_PATH,
            ClusterPrivateKeyCAPath = PLUGIN_CERT_CA_KEY_PATH,
            
            HttpsCertPath = CONSOLE_WEB_CERT_PATH,
            HttpsPrivateKeyPath = CONSOLE_WEB_KEY_PATH,
            HttpsCACertPath = CONSOLE_WEB_CA_CERT_PATH,
            HttpsCAPrivateKeyPath = CONSOLE_WEB_CA_KEY_PATH,
            
            GenerateClusterCertificate = false,
            GenerateHttpsCertificate = false
        };
    }

    public CertificatesOptions Options => _certOptions;
    

    public PluginCertificateStore(CertificatesOptions? certOptions = null)
    {
        // Passing null, or nothing, selects the default paths.
        _certOptions = certOptions ?? GetDefaultCertificatesOptions();
    }

    
    /// <summary>
    /// Loads pem certificate from files, checks certificate and key lengths, try to create 
    /// a X509Certificate2 object from loaded buffers
    /// </summary>
    /// <param name="certPath"></param>
    /// <param name="keyPath"></param>
    /// <returns></returns>
    protected static PemCertificate? LoadPemCertificate(string certPath, string keyPath)
    {
        // Every failure below is reported as null rather than thrown, so callers must check the
        // result.
        if (string.IsNullOrEmpty(certPath) || string.IsNullOrEmpty(keyPath))
        {
            Log.Error($"Invalid certificate files [cert_file:'{certPath}', cert_key:'{keyPath}']");
            return null;
        }

        if (!File.Exists(certPath))
        {
            Log.Error($"Certificate file '{certPath}' does not exist.");
            return null;
        }
        if (!File.Exists(keyPath))
        {
            Log.Error($"Certificate key file '{keyPath}' does not exist.");
            return null;
        }
        // Read errors and PEM parse errors both land in the catch; only the message is logged, not
        // the stack.
        try
        {
            return new PemCertificate(
                File.ReadAllText(certPath), 
                File.ReadAllText(keyPath));
        }
        catch (Exception ex)
        {
            Log.Error($"Failed to create PEM certificate [cert_file:'{certPath}', cert_key:'{keyPath}']. "+
                $"Error ('{ex.Message}')");
        }

        return null;
    }

    /// <summary>
    /// Cluster pair from the options; null when unusable, as with every getter.
    /// </summary>
    public PemCertificate? GetClusterCertificate()
    {
        return LoadPemCertificate(_certOptions.ClusterCertPath, _certOptions.ClusterPrivateKeyPath);
    }

    public PemCertificate? GetHttpsCertificate()
    {
        return LoadPemCertificate(_certOptions.HttpsCertPath, _certOptions.HttpsPrivateKeyPath);
    }

    /// <summary>
    /// The CA pairs go through the same loader, so a CA certificate also needs its private key file
    /// present.
    /// </summary>
    public PemCertificate? GetHttpsCACertificate()
    {
        return LoadPemCertificate(_certOptions.HttpsCACertPath, _certOptions.HttpsCAPrivateKeyPath);
    }

    public PemCertificate? GetClusterCertificateCA()
    {
        return LoadPemCertificate(_certOptions.ClusterCertCAPath, _certOptions.ClusterPrivateKeyCAPath);
    }

    /// <summary>
    /// Stores certificate and key files.
    /// In case of success plugin certificate files, on certificate change - 
    /// backup (current cluster certificate, key file) and write new certificate and key files
    /// </summary>
    /// <param name="newCert">New cluster certificate</param>
    public void UpdateClusterCertificate(PemCertificate newCert, PemCertificate newCertCA)
    {
        bool success = false;
        // Backup paths are computed up front because both the cleanup and the restore branches
        // need them.
        string backupCertPath = BackupPath(_certOptions.ClusterCertPath);
        string backupKeyPath  = BackupPath(_certOptions.ClusterPrivateKeyPath);
        string backupCA_CertPath = BackupPath(_certOptions.ClusterCertCAPath);
        string backupCA_KeyPath  = BackupPath(_certOptions.ClusterPrivateKeyCAPath);

        // Backups are attempted only when the current cluster certificate and key both exist.
        // Otherwise success stays false, nothing is backed up, and a later failure leaves the new
        // files in place.
        if (File.Exists(_certOptions.ClusterCertPath) && File.Exists(_certOptions.ClusterPrivateKeyPath))
        {
            // The copies short-circuit and a missing source returns false. All four current files,
            // CA pair included, must exist and copy for the update to go on.
            success = FileUtils.FileCopySilent(_certOptions.ClusterCertPath, backupCertPath) &&
                      FileUtils.FileCopySilent(_certOptions.ClusterPrivateKeyPath, backupKeyPath) &&
                      FileUtils.FileCopySilent(_certOptions.ClusterCertCAPath, backupCA_CertPath) &&
                      FileUtils.FileCopySilent(_certOptions.ClusterPrivateKeyCAPath, backupCA_KeyPath);
            
            // create backup
            
            if (!success)
            {
                // Thrown before any write, so the live files are still untouched.
                throw new Exception("Failed to backup certificate/key files");
            }
        }

        try
        {
            // first create and write new cert and new key
            try
            {
                // New files overwrite the live paths directly, in the same order as the backups.
                File.WriteAllBytes(_certOptions.ClusterCertPath, newCert.CertificatePemBytes);
                File.WriteAllBytes(_certOptions.ClusterPrivateKeyPath, newCert.PrivateKeyPemBytes);
                File.WriteAllBytes(_certOptions.ClusterCertCAPath, newCertCA.CertificatePemBytes);
                File.WriteAllBytes(_certOptions.ClusterPrivateKeyCAPath, newCertCA.PrivateKeyPemBytes);
            }
            catch (Exception ex_save)
            {
                throw new Exception($"Failed to write cluster certificate/key pairs to temporary files. {ex_save.Message}");
            }

            // Loading from the written files rather than the in-memory PEM checks what actually
            // landed on disk; each pair must load with its key.
            try
            {
                // try to load newly created cert and key
                using (X509Certificate2.CreateFromPemFile(
                    _certOptions.ClusterCertPath,
                    _certOptions.ClusterPrivateKeyPath))
                {
                    using (X509Certificate2.CreateFromPemFile(
                        _certOptions.ClusterCertCAPath,
                        _certOptions.ClusterPrivateKeyCAPath))
                    { }
                }
            }
            catch (Exception ex_load_in)
            {
                throw new Exception($"Failed to load cluster certificates from certificate/key pairs of files. {ex_load_in.Message}");
            }

            // Backups are removed only after both pairs load, and only if they were made.
            if (success)
            {
                FileUtils.FileDeleteSilent(backupKeyPath);
                FileUtils.FileDeleteSilent(backupCertPath);
                FileUtils.FileDeleteSilent(backupCA_KeyPath);
                FileUtils.FileDeleteSilent(backupCA_CertPath);
            }

            // finally - it's allright with new cert and key files
        }
        catch
        {
            // Restore copies are silent, so a failed restore does not replace the error being
            // propagated.
            if (success)
            {
                // restore
                FileUtils.FileCopySilent(backupKeyPath, _certOptions.ClusterPrivateKeyPath);
                FileUtils.FileCopySilent(backupCertPath, _certOptions.ClusterCertPath);
                FileUtils.FileCopySilent(backupCA_KeyPath, _certOptions.ClusterPrivateKeyCAPath);
                FileUtils.FileCopySilent(backupCA_CertPath, _certOptions.ClusterCertCAPath);
            }

            // Rethrows the caught exception, so callers see the wrapped write or load failure.
            throw;
        }
    }
}
