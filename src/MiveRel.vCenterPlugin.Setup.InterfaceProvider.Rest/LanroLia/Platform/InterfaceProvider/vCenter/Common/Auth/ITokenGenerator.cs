using Microsoft.IdentityModel.Tokens;

using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;

namespace LanroLia.Platform.InterfaceProvider.vCenter.Common.Auth;

public interface ITokenGenerator
{
    SecurityKey SignInKey { get; }

    string Issuer { get; }

    string Audience { get; }

    Func<IEnumerable<SecurityKey>> SigningKeyResolver { get; }

    /// <summary>
    /// Generate simple JWT
    /// </summary>
    /// <param name="claims">Claims to include in token</param>
    /// <param name="sessionLifetimeInMinutes">How long token will be valid</param>
    /// <returns>Token</returns>
    string GenerateToken(Claim[] claims, double sessionLifetimeInMinutes);

    /// <summary>
    /// Parsing token
    /// </summary>
    /// <param name="jwtToken">Token to parse</param>
    /// <returns>Token information</returns>
    JwtSecurityToken ReadToken(string jwtToken);

    /// <summary>
    /// Gets claims for specified token
    /// </summary>
    /// <param name="token">Token</param>
    /// <returns>Claims from the token</returns>
    IEnumerable<Claim> ReadClaimsFromToken(string token);
}
