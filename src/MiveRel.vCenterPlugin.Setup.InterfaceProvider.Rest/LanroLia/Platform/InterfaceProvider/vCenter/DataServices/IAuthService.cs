using LanroLia.Common.InterfaceProvider.Rest.DataServices;
using LanroLia.Platform.InterfaceProvider.vCenter.Common;

namespace LanroLia.Platform.InterfaceProvider.vCenter.DataServices;

/// <summary>
/// Data service, managing authentication tokens
/// </summary>
public interface IAuthService : IDataService
{
    /// <summary>
    /// Get another pair of Access and Renew token by using current user token
    /// </summary>
    /// <param name="jwtAccessToken">Current user's Access token</param>
    AuthTokens LoginByUserToken(string jwtAccessToken);

    /// <summary>
    /// Renew Access token by using current user's Refresh token
    /// </summary>
    /// <param name="jwtRenewToken">User's Refresh token</param>
    /// <returns>Renewed Access token</returns>
    AuthTokens RenewToken(string jwtRenewToken);
}
