/*
 * Builds and reads JSON Web Tokens from one shared parameter set. JwtTokenProvider keeps a
 * TokenGeneratorParameters instance and exposes its key, issuer, audience and resolver.
 * GenerateToken signs claims with SignInKey and SecurityAlg into a compact string, and ReadToken
 * and ReadClaimsFromToken parse such a string back. SessionInfo is a separate holder for session
 * identity and length.
 */
using System;
using System.Collections.Generic;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using LanroLia.Common.Log;
using NLog;

namespace LanroLia.Platform.InterfaceProvider.vCenter.Common.Auth
{
    public class TokenGeneratorParameters : TokenSignature
    {
        public string SecurityAlg;
    }

    public class TokenSignature
    {
        /// <summary>
        /// It is only stored here and handed out unchanged through the provider's
        /// SigningKeyResolver property.
        /// </summary>
        public Func<IEnumerable<SecurityKey>> SigningKeyResolver { get; set; }
        public SecurityKey SignInKey { get; set; }
        public string Issuer { get; set; }
        public string Audience { get; set; }
    }

    public class SessionInfo
    {
        public string SessionUid { get; }
        public string UserUid { get; }
        public double SessionTimeInMinutes { get; }

        /// <summary>
        /// Unlike the get-only members above, this is a public field that can still be changed
        /// after construction.
        /// </summary>
        public string AuthenticationMethod;

        public SessionInfo(string sessionUid, string userUid, double sessionTimeInMinutes, string authenticationMethod)
        {
            SessionUid = sessionUid;
            UserUid = userUid;
            SessionTimeInMinutes = sessionTimeInMinutes;
            AuthenticationMethod = authenticationMethod;
        }
    }

    public class JwtTokenProvider : ITokenGenerator
    {
        static readonly NLog.ILogger _logger = PlatformLogManager.GetDefaultLogger();

        private TokenGeneratorParameters _params;
        private string Algorithm => _params.SecurityAlg;
        public SecurityKey SignInKey => _params.SignInKey;
        public string Issuer => _params.Issuer;
        public string Audience => _params.Audience;
        public Func<IEnumerable<SecurityKey>> SigningKeyResolver => _params.SigningKeyResolver;
        public JwtTokenProvider(TokenGeneratorParameters generatorParams)
        {
            _params = generatorParams;
        }

        public string GenerateToken(Claim[] claims, double lifetimeInMinutes)
        {
            // Both values come from the parameters passed to the constructor, so they must be set
            // before the first call.
            var signingCredentials = new SigningCredentials(SignInKey, Algorithm);
            var token = GenerateJwtTokenInternal(claims, lifetimeInMinutes, signingCredentials);

            return new JwtSecurityTokenHandler().WriteToken(token);
        }

        public IEnumerable<Claim> ReadClaimsFromToken(string jwtToken)
        {
            return ReadToken(jwtToken).Claims;
        }

        public JwtSecurityToken ReadToken(string jwtToken)
        {
            // ReadJwtToken only decodes the string and checks neither signature nor lifetime, so
            // claims read this way are not verified.
            return new JwtSecurityTokenHandler().ReadJwtToken(jwtToken);
        }

        private JwtSecurityToken GenerateJwtTokenInternal(Claim[] claims, double jwtLifetimeMinutes,
            SigningCredentials signingCredentials)
        {
            // The token is valid from the current UTC time. With a lifetime of 30, the expiry
            // falls 30 minutes after that issue instant.
            return new JwtSecurityToken(this.Issuer, this.Audience, claims, DateTime.UtcNow,
                DateTime.UtcNow.AddMinutes(jwtLifetimeMinutes), signingCredentials);
        }
    }
}
