/*
 * Exchanges a console JWT for plugin auth tokens. The token is resolved to an authenticated
 * console user, a certificate-based token is generated from that user's name, first role and the
 * appliance name, and that token is handed back to the user service to log in; renewal is passed
 * straight through.
 */
using System;
using System.Linq;
using LanroLia.Common;
using LanroLia.Common.Log;
using NLog;
using LanroLia.Common.InterfaceProvider.Rest.DataServices;
using LanroLia.Platform.InterfaceProvider.vCenter.Common;
using LanroLia.Platform.InterfaceProvider.vCenter.Common.Auth;
using MiveRel.vCenterPlugin.Common.Appliance;

namespace LanroLia.Platform.InterfaceProvider.vCenter.DataServices.Distributed;

internal class AuthService : DataServiceBase, IAuthService
{
    protected readonly Common.Auth.IUserService _userService;

    public AuthService(IPlatform platform, IServiceProvider services) : base(platform)
    {
        // Resolved with as, so a missing registration leaves this null and every later call
        // through it yields null.
        _userService = services.GetService(typeof(Common.Auth.IUserService)) as Common.Auth.IUserService;
    }

    public AuthTokens LoginByUserToken(string jwtAccessToken)
    {
        // The lookup gets the token with the Bearer scheme prefix, e.g. abc becomes "Bearer abc".
        var rawToken = "Bearer " + jwtAccessToken;
        var login = _userService?.GetUser(in rawToken);
        if (login == null)
        {
            Log?.Warn("Invalid token provided! There is no console user found associated with provided token");
            return null;
        }
        else
        {
            if (!login.IsAuthenticated)
            {
                Log?.Warn("Console user associated with the provided token was found, but it is not authenticated!");
                return null;
            }
            var tokenGenerator = new CertificateBasedTokenGenerator();
            // With no linked roles the role argument is null, not an empty string.
            var serial = tokenGenerator.GenerateToken(login.Name,
                login.RolesLinkedToUser?.FirstOrDefault()?.RoleName.ToString(),
                ApplianceUtils.GetApplianceName()
            );
            // An empty generated token ends the login with null, the same as an unknown or
            // unauthenticated user.
            if (string.IsNullOrEmpty(serial))
            {
                return null;
            }
            var userName = login?.Name;
            return _userService?.Login(in serial, in userName);
        }
    }

    public AuthTokens RenewToken(string jwtRenewToken)
    {
        return _userService?.RenewToken(in jwtRenewToken);
    }

    private static readonly ILogger Log = PlatformLogManager.GetDefaultLogger("AuthService");
}
