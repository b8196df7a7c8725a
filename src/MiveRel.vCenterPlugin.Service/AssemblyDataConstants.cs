namespace MiveRel.vCenterPlugin.Service
{
    // ReSharper disable once InconsistentNaming
    internal class AssemblyDataConstants
    {
        /// <summary>
        ///     Gets or sets product assembly description.
        /// </summary>
        /// <value> The product description. </value>
        public const string AssemblyDescription = "MiveRel vCenter Plugin service";

        /// <summary>
        ///     Gets or sets product assembly product name.
        /// </summary>
        /// <value> The product name. </value>
        public const string AssemblyProduct = "MiveRel vCenter Plugin service";

        /// <summary>
        ///     Gets or sets product assembly title.
        /// </summary>
        /// <value> The product title. </value>
        public const string AssemblyTitle = "MiveRel vCenter Plugin service";
    }
}
