namespace MiveRel.vCenterPlugin.Common
{
    using System;

    /// <summary>
    /// Throw when vCenter Plugin catch any error of other execution
    /// </summary>
    public class VCenterPluginException : Exception
    {
        #region Constructors
        public VCenterPluginException(string message)
            : base(message)
        {
        }
        #endregion
    }
}
