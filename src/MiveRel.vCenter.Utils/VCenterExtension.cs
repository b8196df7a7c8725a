/*
 * Pairs a vCenter Extension with the ExtensionManager it came from; the private init setters leave
 * the factory as the only way to fill both.
 */
using VMware.Vim;
namespace MiveRel.vCenter.Utils {
  public class VCenterExtension {
    public static VCenterExtension CreateExtensionInstance(Extension ext, ExtensionManager manager) {
      return new VCenterExtension {ExtService = manager, Extension = ext};
    }

    /// <summary>
    /// Converting a null wrapper yields a null Extension instead of throwing.
    /// </summary>
    public static implicit operator Extension(VCenterExtension ext) {
      return ext?.Extension;
    }

    public ExtensionManager ExtService { get; private init; }
    public Extension Extension { get; private init; }
  }
}
