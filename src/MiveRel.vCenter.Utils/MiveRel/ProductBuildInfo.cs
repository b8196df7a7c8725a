using System.Reflection;

[assembly: AssemblyCompany(MiveRel.ProductBuildInfo.AssemblyCompany)]
[assembly: AssemblyConfiguration(MiveRel.ProductBuildInfo.AssemblyConfiguration)]
[assembly: AssemblyCopyright(MiveRel.ProductBuildInfo.AssemblyCopyright)]
[assembly: AssemblyDescription(MiveRel.AssemblyDataConstants.AssemblyDescription)]
[assembly: AssemblyFileVersion(MiveRel.ProductBuildInfo.AssemblyFileVersion)]
[assembly: AssemblyInformationalVersion(MiveRel.ProductBuildInfo.AssemblyInformationalVersion)]
[assembly: AssemblyProduct(MiveRel.AssemblyDataConstants.AssemblyProduct)]
[assembly: AssemblyTitle(MiveRel.AssemblyDataConstants.AssemblyTitle)]
[assembly: AssemblyVersion(MiveRel.ProductBuildInfo.AssemblyVersion)]

namespace MiveRel {
  internal class AssemblyDataConstants {
    public const string AssemblyDescription = "";
    public const string AssemblyProduct = "*TODO:";
    public const string AssemblyTitle = "*TODO:";
  }

  internal class ProductBuildInfo {
    /// <summary>
    /// AssemblyVersion, AssemblyFileVersion and AssemblyInformationalVersion carry the same value,
    /// so changing the version means editing all three to keep them matching.
    /// </summary>
    public const string AssemblyVersion = "1.8.266.277";
    public const string AssemblyCompany = "MiveRel Software Inc.";
    public const string AssemblyConfiguration = "Release";
    public const string AssemblyCopyright = "© MiveRel Software Inc. All rights reserved.";
    public const string AssemblyFileVersion = "1.8.266.277";
    public const string AssemblyInformationalVersion = "1.8.266.277";
  }
}
