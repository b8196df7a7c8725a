using LanroLia.Common.InterfaceProvider.Rest.DataServices;
using LanroLia.Common.InterfaceProvider.Rest.Token;

namespace LanroLia.Platform.InterfaceProvider.vCenter.Common.Auth;

/// <summary>
/// Service for token management. Data service. "Processing" logic
/// </summary>
public interface ITokenManager
{
    /// <summary>
    /// Create Strong JWT Authentication token for user
    /// </summary>
    /// <param name="session">Information about the session</param>
    /// <returns>Created JWT</returns>
    string CreateToken(SessionInfo session);

    /// <summary>
    /// Create new JWT
    /// </summary>
    /// <param name="tokenClaims">Claims to add to token</param>
    /// <returns>JWT</returns>
    string CreateToken(TokenClaims tokenClaims);

    /// <summary>
    /// Takes token to give values in it
    /// </summary>
    /// <param name="token">Token value to unpack</param>
    /// <returns>Claims from token</returns>
    TokenClaims ReadTokenClaims(string token);

    /// <summary>
    /// Signature information
    /// </summary>
    TokenSignature Signature { get; }
}
