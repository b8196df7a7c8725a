/*
 * Builds a VCenterConfiguration from the stored vCenter registration record and can delete that
 * record. Both operations go through VCenterRegistrationRepository against the storage chosen at
 * construction.
 */
using LanroLia.Common;
using LanroLia.Common.Services;
using LanroLia.Common.Storage;
using MiveRel.vCenter.Utils.DTO;

namespace MiveRel.vCenter.Utils {
  public class VCenterConfigurationProvider {
    private IPersistStorage _db;

    public VCenterConfigurationProvider(IPlatform platform) {
      // A null platform or a missing persist service leaves _db null, and that null is passed as
      // is to the repository calls.
      _db = platform?.Services.GetService<IPersistService>()?.Storage;
    }

    public VCenterConfigurationProvider(IPersistStorage storage) {
      _db = storage;
    }

    public VCenterConfiguration GetConfiguration() {
      var info = VCenterRegistrationRepository.Load(_db);

      // With no stored record the result is empty, so its IsConfigured is false.
      if (info == null) {
        return new VCenterConfiguration();
      }

      // Host takes the FQDN when VCenterPreferFqdn is set and the IP otherwise; Version is not
      // copied.
      return new VCenterConfiguration() {
        GUID = info.VCenterGUID,
        Host = info.VCenterPreferFqdn ? info.VCenterFQDN : info.VCenterIP,
        Authentication = new VCenterConfiguration.VCenterAuth() {
          Pwd = info.VCenterPassword,
          User = info.VCenterLogin
        },
        CertThumbprint = info.VCenterThumbprint
      };
    }

    public bool RemoveConfiguration() {
      return VCenterRegistrationRepository.Remove(_db);
    }
  }
}
