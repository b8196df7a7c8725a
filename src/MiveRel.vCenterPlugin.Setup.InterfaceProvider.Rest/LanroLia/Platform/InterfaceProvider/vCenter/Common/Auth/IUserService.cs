/*
 * Declares internal operations that take a console JWT to read its user, renew tokens, or log in a
 * named user.
 */
using LanroLia.Platform.InterfaceProvider.vCenter.Common;

namespace LanroLia.Platform.InterfaceProvider.vCenter.Common.Auth
{
    internal interface IUserService
    {
        ConsoleUser GetUser(in string consoleJwt);

        AuthTokens RenewToken(in string consoleJwt);

        AuthTokens Login(in string consoleJwt, in string user);
    }

}
