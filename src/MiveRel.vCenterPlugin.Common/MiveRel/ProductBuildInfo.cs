namespace MiveRel;

/// <summary>
/// Defines product's building parameters (including setup description, target .NET framework, notes, build configuration
/// and version, and so on)
/// </summary>
internal class ProductBuildInfo
{
    public const string AssemblyVersion = "1.8.266.277";
    public const string AssemblyCompany = "MiveRel Software Inc.";
    public const string AssemblyCopyright = "© MiveRel Software Inc. All rights reserved.";
    public const string AssemblyFileVersion = "1.8.266.277";
    public const string AssemblyInformationalVersion = "1.8.266.277";
    public const string AssemblyConfiguration = "Release";
}
