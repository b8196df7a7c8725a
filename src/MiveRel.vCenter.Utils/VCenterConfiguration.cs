/*
 * Holds the connection settings for one vCenter server, as filled by VCenterConfigurationProvider,
 * and reports whether the identifying fields needed to reach it are present.
 */
using MiveRel.vCenter.Utils.DTO;

namespace MiveRel.vCenter.Utils {
  public class VCenterConfiguration {
    public class VCenterAuth {
      public string User;
      public string Pwd;
    }

    public string GUID { get; set; }
    public string CertThumbprint { get; set; }
    public string Host { get; set; }
    public string Version { get; set; }
    public VCenterAuth Authentication { get; set; }
    /// <summary>
    /// VCenterConfigurationProvider never sets this, so provider-built configurations keep this
    /// default.
    /// </summary>
    public int SessionTimeout { get; set; } = 10;

    /// <summary>
    /// Authentication and Version are not checked, so a configuration can count as configured
    /// without credentials.
    /// </summary>
    public bool IsConfigured =>
        !string.IsNullOrEmpty(GUID)
        && !string.IsNullOrEmpty(CertThumbprint)
        && !string.IsNullOrEmpty(Host);
  }
}
