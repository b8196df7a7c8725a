using LanroLia.Common.Configuration;

using LanroLia.Platform.InterfaceProvider.vCenter.Common.Auth;

namespace LanroLia.Platform.InterfaceProvider.vCenter.Common;

/// <summary>
/// Service for communication with console
/// </summary>
internal interface IConsoleService
{
    /// <summary>
    /// Get information about current user from console
    /// </summary>
    /// <param name="jwtToken">Authentication token</param>
    /// <returns>Information about current user</returns>
    ConsoleUser WhoAmI(string jwtToken);

    /// <summary>
    /// Get JWT Token to authenticate current user
    /// </summary>
    /// <param name="jwtToken">Authentication token</param>
    /// <param name="user">User name</param>
    /// <returns>Returns errors, if there were any</returns>
    AuthTokens LoginByToken(string jwtToken, string user);

    /// <summary>
    /// Renew token
    /// </summary>
    /// <param name="refreshJwt">Refresh Token</param>
    /// <param name="lifetime">Lifetime of the token</param>
    /// <returns>New Access Token</returns>
    AuthTokens RenewToken(string refreshJwt, int lifetime);
}
