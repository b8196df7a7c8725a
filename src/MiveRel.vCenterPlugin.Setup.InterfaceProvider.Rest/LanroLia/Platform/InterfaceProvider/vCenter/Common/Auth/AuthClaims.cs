/*
 * Builds the fixed seven-claim set that TokenManager signs into a JWT, either from a session or
 * from a TokenClaims bag. Both overloads emit the same claim types in the same order, and
 * TokenManager.ReadTokenClaims later looks each one up again by these types.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;

namespace LanroLia.Platform.InterfaceProvider.vCenter.Common.Auth
{
    public static class AuthClaims
    {
        /// <summary>
        /// These are custom claim names for role and host. ReadTokenClaims searches by the same
        /// constants, so renaming one breaks reading back tokens created with the other name.
        /// </summary>
        public const string JwtSWRoleClaimName = "role";
        public const string JwtSWUserHostClaimName = "host";

        public static Claim[] ReadClaims(SessionInfo session)
        {
            // A new GUID on every call gives each token a distinct jti, even when the input is
            // identical.
            var jti = Guid.NewGuid()
                          .ToString();

            return new Claim[]
            {
                new Claim(JwtRegisteredClaimNames.Jti, jti),
                new Claim(JwtRegisteredClaimNames.Sid, session?.SessionUid ?? string.Empty),
                new Claim(JwtRegisteredClaimNames.Sub, string.Empty),
                new Claim(JwtRegisteredClaimNames.Iss, string.Empty),
                new Claim(JwtRegisteredClaimNames.Amr, session?.AuthenticationMethod ?? string.Empty),
                new Claim(JwtSWRoleClaimName, string.Empty),
                new Claim(JwtSWUserHostClaimName, string.Empty)
            };
        }

        public static Claim[] ReadClaims(TokenClaims tokenClaims)
        {
            var jti = Guid.NewGuid()
                          .ToString();

            return new Claim[]
            {
                new Claim(JwtRegisteredClaimNames.Jti, jti),
                new Claim(JwtRegisteredClaimNames.Sid, tokenClaims.SessionId ?? string.Empty),
                new Claim(JwtRegisteredClaimNames.Sub, tokenClaims.Username ?? string.Empty),
                new Claim(JwtRegisteredClaimNames.Iss, tokenClaims.Issuer ?? string.Empty),
                new Claim(JwtRegisteredClaimNames.Amr, tokenClaims.AuthenticationMethod ?? string.Empty),
                new Claim(JwtSWRoleClaimName, tokenClaims.UserRole ?? string.Empty),
                new Claim(JwtSWUserHostClaimName, tokenClaims.UserHost ?? string.Empty)
            };
        }
    }
}
