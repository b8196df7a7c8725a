using System;

namespace MiveRel
{
    class ProductBuildInfo
    {
        public const String AssemblyVersion = "1.8.266.277";
        public const String AssemblyCompany = "MiveRel Software Inc.";
        public const String AssemblyCopyright = "© MiveRel Software Inc. All rights reserved.";
        public const String AssemblyFileVersion = "1.8.266.277";
        public const String AssemblyInformationalVersion = "1.8.266.277";
        public const String AssemblyConfiguration = "Release";
    }
}
