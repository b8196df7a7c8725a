using LanroLia.Common.InterfaceProvider.Rest.DataServices;
using MiveRel.vCenterPlugin.InterfaceProvider.Rest.Models;

namespace LanroLia.Platform.InterfaceProvider.vCenter.DataServices
{
    /// <summary>
    /// Authentication service for vCenter plugin
    /// </summary>
    internal interface IVCenterAuthService : IDataService
    {
        /// <summary>
        /// Validates the SSO session.
        /// </summary>
        /// <param name="ssId">Single Sign-On Session identifier.</param>
        /// <param name="pluginGatewayUrl">vCenter plugin gateway url.</param>
        /// <returns>SSO validation information.</returns>
        VCenterSessionValidationResult ValidateSSOSession(string ssId, string pluginGatewayUrl);
    }
}
