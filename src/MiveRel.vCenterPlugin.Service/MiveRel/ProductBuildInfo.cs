using System.Reflection;

namespace MiveRel
{
    // ReSharper disable once InconsistentNaming
    internal class ProductBuildInfo
    {
        /// <summary>
        ///     Gets or sets product assembly version.
        /// </summary>
        public const string AssemblyVersion = "1.8.266.277";

        /// <summary>
        ///     Gets or sets product assembly company.
        /// </summary>
        public const string AssemblyCompany = "MiveRel Software Inc.";

        /// <summary>
        ///     Gets or sets product assembly copyright.
        /// </summary>
        public const string AssemblyCopyright = "© MiveRel Software Inc. All rights reserved.";

        /// <summary>
        ///     Gets or sets parameter that specifies product file version.
        /// </summary>
        public const string AssemblyFileVersion = "1.8.266.277";

        /// <summary>
        ///     Gets or sets parameter that specifies product info version.
        /// </summary>
        public const string AssemblyInformationalVersion = "1.8.266.277";

        /// <summary>
        ///     Gets or sets parameter that specifies product assembly configuration.
        /// </summary>
        public const string AssemblyConfiguration = "Release";
    }
}
