/*
 * Turns claim data into signed JWTs and back. CreateToken builds the claim array with AuthClaims
 * and asks the ITokenGenerator for a token of the given lifetime. ReadTokenClaims has the same
 * generator parse a token and picks each claim out again by type. Signature exposes the
 * generator's key, issuer, audience and key resolver, read once in the constructor.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;

namespace LanroLia.Platform.InterfaceProvider.vCenter.Common.Auth
{
    public class TokenManager : ITokenManager
    {
        private ITokenGenerator _tokenGenerator;

        public TokenSignature Signature { get; }

        public TokenManager(ITokenGenerator tokenGenerator)
        {
            _tokenGenerator = tokenGenerator;
            Signature = new TokenSignature
            {
                SignInKey = tokenGenerator.SignInKey,
                Issuer = tokenGenerator.Issuer,
                Audience = tokenGenerator.Audience,
                SigningKeyResolver = tokenGenerator.SigningKeyResolver
            };
        }

        /// <summary>
        /// session must be non-null here: ReadClaims accepts a null session, but
        /// SessionTimeInMinutes is read from it directly.
        /// </summary>
        public string CreateToken(SessionInfo session)
        {
            Claim[] claims = AuthClaims.ReadClaims(session);
            return _tokenGenerator.GenerateToken(claims, session.SessionTimeInMinutes);
        }

        public string CreateToken(TokenClaims tokenClaims)
        {
            Claim[] claims = AuthClaims.ReadClaims(tokenClaims);

            return _tokenGenerator.GenerateToken(claims, tokenClaims.LifeTimeInMinutes);
        }

        public TokenClaims ReadTokenClaims(string jwtToken)
        {
            JwtSecurityToken token = _tokenGenerator.ReadToken(jwtToken);
            // Each value is taken from the first claim of its type. A missing claim leaves the
            // field null rather than empty.
            string sessionId = token.Claims.FirstOrDefault(p => p.Type == JwtRegisteredClaimNames.Sid)?.Value;
            string userName = token.Claims.FirstOrDefault(p => p.Type == JwtRegisteredClaimNames.Sub)?.Value;
            string issuer = token.Claims.FirstOrDefault(p => p.Type == JwtRegisteredClaimNames.Iss)?.Value;
            string authMethod = token.Claims.FirstOrDefault(p => p.Type == JwtRegisteredClaimNames.Amr)?.Value;
            string userRole = token.Claims.FirstOrDefault(p => p.Type == AuthClaims.JwtSWRoleClaimName)?.Value;
            string userHost = token.Claims.FirstOrDefault(p => p.Type == AuthClaims.JwtSWUserHostClaimName)?.Value;
            // The lifetime is recomputed from the token's validity window; for example, nbf 10:00
            // and exp 10:15 give 15.0. JwtSecurityToken reports DateTime.MinValue for an absent
            // nbf or exp.
            double lifeTime = (token.ValidTo - token.ValidFrom).TotalMinutes;
            return new TokenClaims
            {
                Username = userName,
                Issuer = issuer,
                SessionId = sessionId,
                LifeTimeInMinutes = lifeTime,
                ValidTo = token.ValidTo,
                AuthenticationMethod = authMethod,
                UserRole = userRole,
                UserHost = userHost
            };
        }
    }

    /// <summary>
    /// Plain claim bag. CreateToken reads LifeTimeInMinutes and ignores ValidTo, which only
    /// ReadTokenClaims fills.
    /// </summary>
    public class TokenClaims
    {
        public string Username;
        public string UserRole;
        public string UserHost;
        public string Issuer;
        public string SessionId;
        public double LifeTimeInMinutes;
        public System.DateTime ValidTo;
        public string AuthenticationMethod;
    }

}
