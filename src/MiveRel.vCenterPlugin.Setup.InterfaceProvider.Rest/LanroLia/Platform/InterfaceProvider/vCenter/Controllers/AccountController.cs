/*
 * Exposes login and token renewal under api/v1/account, both marked anonymous, and passes both to
 * the IAuthService that the base ModelController provides as Service. Each action catches any
 * exception and logs its message. Every failure, whether invalid input, an exception or a null
 * result, becomes 401 Unauthorized, and on success the AuthTokens are returned with 200.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using LanroLia.Common.Data.Model.Platform;
using MiveRel.vCenterPlugin.InterfaceProvider.Rest.Models;
using LanroLia.Common.InterfaceProvider.Rest.DataServices;
using LanroLia.Platform.InterfaceProvider.vCenter.Common;
using LanroLia.Platform.InterfaceProvider.vCenter.Common.Exceptions;
using NLog;
using LanroLia.Common;
using Microsoft.AspNetCore.Mvc;
using LanroLia.Common.InterfaceProvider.Rest.Controllers;
using LanroLia.Platform.InterfaceProvider.vCenter.DataServices;
using LanroLia.Common.Log;
using LanroLia.Platform.InterfaceProvider.vCenter.Common.Auth;

namespace LanroLia.Platform.InterfaceProvider.vCenter.Controllers
{
    /// <summary>
    /// Request body for login; only the token field is read, under the wire name "token".
    /// </summary>
    [Serializable, DataContract]
    public class SetupLoginParams
    {
        [DataMember(Name = "token", IsRequired = true)]
        public string Token { get; set;}
    }

    /// <summary>
    /// Body for renewal; the data contract marks the refresh token as required, but RenewToken does
    /// not check model state.
    /// </summary>
    [DataContract]
    public class RenewTokenParams
    {
        [DataMember(Name = "refreshToken", IsRequired = true)]
        public string RefreshToken{ get; set;}
    }

    [Route("api/v1/account")]
    public class AccountController : ModelController<IAuthService>
    {
        /// <summary>
        /// The actions call the logger through ?., so a null logger only silences logging.
        /// </summary>
        public AccountController(IPlatform platform, IDataServiceRepository repository) : base(platform, repository, new ServiceRoot())
        {
            _logger = PlatformLogManager.GetDefaultLogger();
        }

        /// <summary>
        /// Login and open session
        /// </summary>
        /// <response code="200">Success</response>
        /// <response code="400">Bad request object</response>
        /// <response code="401">No rights to login</response>
        [ProducesResponseType(typeof(AuthTokens), 200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [AllowAnonymous]
        [HttpPost]
        [Route("login")]
        public IActionResult Login([FromBody] SetupLoginParams model)
        {
            _logger?.Info("Login...");
            // Stays null unless the service returns tokens; the null check below then chooses
            // between 401 and 200.
            AuthTokens tokens = null;
            try
            {
                // An invalid model skips the service call entirely and ends in 401, not 400.
                if (ModelState.IsValid)
                {
                    tokens = Service.LoginByUserToken(model.Token);
                }
                else
                {
                    _logger?.Info("Login invalid model state");
                }
            }
            catch (Exception e)
            {
                // Only the message is logged; the stack trace is dropped.
                _logger?.Error($"Login failed! Error ('{e.Message}') ");
            }

            if (tokens == null)
                return Unauthorized();

            _logger?.Info("Login completed");
            return Ok(tokens);
        }

        /// <summary>
        /// Renew the access token
        /// </summary>
        /// <response code="201">Session renewed</response>
        /// <response code="400">Bad request object</response>
        /// <response code="401">Session expired</response>
        /// <response code="500">Internal server error</response>
        [ProducesResponseType(typeof(AuthTokens), 201)]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [AllowAnonymous]
        [HttpPost]
        [Route("renew_token")]
        public IActionResult RenewToken([FromBody]RenewTokenParams model)
        {
            _logger?.Info("Renew token ...");

            AuthTokens tokens = null;

            try
            {
                // An empty body binds model to null, so reading RefreshToken throws; the catch
                // logs it and the result is 401.
                tokens = Service.RenewToken(model.RefreshToken);
            }
            catch (Exception e)
            {
                _logger?.Error($"Renew routine failed! Error('{e.Message}')");
            }

            if (tokens == null)
                return Unauthorized();

            _logger?.Info("Token renew completed");

            return Ok(tokens);
        }
    }
}
