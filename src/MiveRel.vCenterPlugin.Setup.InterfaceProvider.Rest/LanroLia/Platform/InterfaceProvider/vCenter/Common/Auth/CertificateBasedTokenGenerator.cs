/*
 * Issues RS512-signed JWTs for a username, role and host. Each GenerateToken call loads the HTTPS
 * certificate, wraps its RSA private key in a JwtTokenProvider and hands a TokenClaims bag to
 * TokenManager, which turns it into claims and a signed token.
 */
using System.Security.Cryptography.X509Certificates;
using Microsoft.IdentityModel.Tokens;
using MiveRel.vCenterPlugin.Common.Security;

namespace LanroLia.Platform.InterfaceProvider.vCenter.Common.Auth
{
    public class CertificateBasedTokenGenerator
    {
        /// <summary>
        /// Lifetime in minutes written into every generated token's claims bag, so each token is
        /// valid for 15 minutes.
        /// </summary>
        public const int tokenAliveMin = 15;

        private ITokenManager CreateConsoleTokenManager()
        {
            // GetRSAPrivateKey returns null when the certificate has no RSA private key, so
            // signing depends on the stored HTTPS certificate holding one.
            X509Certificate2 sslCert = new PluginCertificateStore(null).GetHttpsCertificate().Certificate;
            ITokenGenerator tokenGenerator = new JwtTokenProvider(new TokenGeneratorParameters
            {
                Issuer = "issuer",
                Audience = "audience",
                SecurityAlg = SecurityAlgorithms.RsaSha512,
                SignInKey = new RsaSecurityKey(sslCert.GetRSAPrivateKey())
            });

            return new TokenManager(tokenGenerator);
        }

        public string GenerateToken(string username, string userRole, string hostname)
        {
            // A fresh manager, and with it a fresh certificate lookup, is built on every call, so
            // no state is kept between tokens.
            ITokenManager tokenManager = CreateConsoleTokenManager();
            TokenClaims tokenClaims = new TokenClaims
            {
                UserHost = hostname,
                Username = username,
                UserRole = userRole,
                LifeTimeInMinutes = tokenAliveMin,
                AuthenticationMethod = "Miverel"
            };
            return tokenManager.CreateToken(tokenClaims);
        }
    }
}
