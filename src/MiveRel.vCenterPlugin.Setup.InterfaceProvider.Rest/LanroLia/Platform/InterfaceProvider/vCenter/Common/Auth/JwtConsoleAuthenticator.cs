/*
 * ASP.NET Core middleware that resolves the caller from the Authorization header through
 * IUserService. When a user is found, it stores the ConsoleUser in HttpContext.Items under
 * "x-cvm-user" for later handlers. A request with no header, with an unknown token, or that hits
 * an exception still passes on to the next middleware.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using NLog;
using LanroLia.Common.Log;

namespace LanroLia.Platform.InterfaceProvider.vCenter.Common.Auth
{
    internal class JwtConsoleAuthenticator
    {
        private static readonly ILogger _logger = PlatformLogManager.GetDefaultLogger("Authenticator");

        private readonly RequestDelegate _next;

        public JwtConsoleAuthenticator(RequestDelegate next)
        {
            _next = next;
        }

        /// <summary>
        /// ASP.NET Core resolves userService from the service container on each request, because it
        /// is an extra Invoke parameter rather than a constructor argument.
        /// </summary>
        public async Task Invoke(HttpContext context, IUserService userService)
        {
            try
            {
                // Only the first Authorization value is used, and it is handed to GetUser as it
                // stands.
                var token = context.Request.Headers["Authorization"]
                                   .FirstOrDefault();

                if (token is null)
                {
                    // The JWT Console token is not specified in the request
                    // There is no reason to prevent accessing API resources a logged in Console user and an anonymous one
                }
                else
                {
                    ConsoleUser consoleUser = userService?.GetUser(in token);

                    if (consoleUser is null)
                    {
                        _logger?.Warn("Invalid token provided!" +
                                      "There in no console user associated with the token provided");
                    }
                    else
                    {
                        context.Items["x-cvm-user"] = consoleUser;
                    }
                }
            }
            catch (Exception e)
            {
                _logger?.Error($"Authentication routine fail! Error ('{e.Message}')");
                _logger?.Trace(e.StackTrace ?? "");
            }

            await _next(context);
        }
    }
}
