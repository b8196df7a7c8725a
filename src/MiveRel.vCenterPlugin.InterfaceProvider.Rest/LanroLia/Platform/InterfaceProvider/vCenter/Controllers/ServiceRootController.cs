/*
 * Serves the api/v1 root of the vCenter plugin REST interface: plugin info, vSphere session
 * validation, the service root with the appliance state, upgrade preparation, notices of external
 * appliance changes, and reading or changing the default vCenter user. Most endpoints reach their
 * data services through Service<T>(). The appliance endpoints go through the appliance management
 * service, which the constructor resolves once. A missing service is handled differently per
 * endpoint: some return a failure result or an error status, while Get and PrepareForUpgrade
 * throw. Every route here is marked AllowAnonymous.
 */
using LanroLia.Platform.InterfaceProvider.vCenter.DataServices;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using LanroLia.Common;
using LanroLia.Common.InterfaceProvider.Rest.DataServices;
using LanroLia.Common.Services;

using MiveRel.vCenterPlugin.Common.Appliance.Models;
using MiveRel.vCenterPlugin.Common.Controllers;
using MiveRel.vCenterPlugin.InterfaceProvider.Rest.Models;

using LanroLia.Common.Data.Model.Platform;

namespace LanroLia.Platform.InterfaceProvider.vCenter.Controllers
{
    [Produces("application/json")]
    [Route("api/v1")]
    public class ServiceRootController : VCenterController
    {
        /// <summary>
        /// Resolved once in the constructor. It stays null when the platform is null or has no
        /// IPlatformApplianceManagementService registered, and Get and PrepareForUpgrade check for
        /// that before using it.
        /// </summary>
        readonly IPlatformApplianceManagementService _managementService = null;

        #region base methods overrides

        /// <summary>
        /// Gives the base a new ServiceRoot as the controller's root object, which Get later reads
        /// back through Root.
        /// </summary>
        public ServiceRootController(IPlatform platform, IDataServiceRepository repository) :
            base (platform, repository, new ServiceRoot())
        {
            _logger = LanroLia.Common.Log.PlatformLogManager.GetDefaultLogger("REST.Api");

            _managementService = platform?.Services.GetService<IPlatformApplianceManagementService>();
        }

        #endregion

        #region Service Methods

        /// <summary>
        /// Gets the information about the plugin.
        /// </summary>
        /// <returns>The plugin information.</returns>
        [HttpGet, AllowAnonymous, Route("pluginInfo"), ProducesResponseType(typeof(PluginInfo), 200)]
        public virtual IActionResult GetPluginInfo()
        {
            LogRouteStart();
            // If IPluginService is not available, null is passed on to OkOrNotFound.
            return OkOrNotFound(Service<IPluginService>()?.GetPluginInfo() );
        }

        /// <summary>
        /// Gets the information for validation.
        /// </summary>
        /// <param name="url">Url for validation.</param>
        /// <param name="ssId">vSphere Session Id for validation.</param>
        /// <returns>The validation session information.</returns>
        [HttpPost, AllowAnonymous, Route("validateSession"), ProducesResponseType(typeof(VCenterSessionValidationResult), 200)]
        [ProducesResponseType(typeof(Common.Data.Model.Platform.ErrorModel), 400)]
        [ProducesResponseType(typeof(Common.Data.Model.Platform.ErrorModel), 403)]
        [ProducesResponseType(typeof(Common.Data.Model.Platform.ErrorModel), 500)]
        public virtual IActionResult ValidateSession([FromHeader(Name="vmware-api-gateway-url")]string url, [FromHeader(Name="vmware-api-session-id")]string ssId)
        {
            // The session id itself is never logged: a present id shows as "***" and a null one as
            // "empty". The gateway url is logged as given, or as "empty".
            LogRouteStart($"session='{(ssId == null ? "empty" : "***")}', api='{url ?? "empty"}'");

            IVCenterAuthService authService = Service<IVCenterAuthService>();
            // A missing auth service is only logged here; the null-conditional call below then
            // yields null and leads to the failure result.
            if (authService == null)
                _logger?.Info("Authentication service is not available!");

            var sessionInfo = authService?.ValidateSSOSession(ssId, url);
            // Covers both a missing service and a null answer from ValidateSSOSession, so the
            // caller always gets a result object. In both cases the description says the service
            // is not available.
            if (sessionInfo == null)
            {
                sessionInfo = new VCenterSessionValidationResult()
                {
                    Status = ESessionValidationStatus.Failed,
                    Description = "Authentication service is not available"
                };
            }

            LogRouteEnd($"[status: '{sessionInfo.Status}', description:'{sessionInfo.Description ?? ""}', user:'{sessionInfo.User ?? ""}', tokenExp:'{sessionInfo.TokenExpirationTimeUTC.ToString() ?? ""}']");
            return OkOrNotFound(sessionInfo);
        }

        /// <summary>
        /// Gets the information about the serviceRoot.
        /// </summary>
        /// <returns>The object with the Service information.</returns>
        [HttpGet, AllowAnonymous, ProducesResponseType(typeof(ServiceRoot), 200)]
        [ProducesResponseType(typeof(Common.Data.Model.Platform.ErrorModel), 500)]
        public virtual IActionResult Get()
        {

            // The pattern also matches a null Root. The new instance is not stored back, so a
            // missing root yields a fresh object on each call.
            if (Root is not ServiceRoot savedServiceRoot)
            {
                _logger?.Info("Not found controller ServiceRoot object. Creating new!");
                savedServiceRoot = new ServiceRoot();
            }

            if (_managementService == null)
            {
                _logger?.Info("Appliance management service not found!");
                // Thrown before the root is modified, so no appliance state is written when the
                // service is missing.
                throw new Exception();
            }

            // Replaces Appliance on every call, so the response carries the current state mapped
            // from the management service rather than an earlier one.
            savedServiceRoot.Appliance = new LanroLia.Common.InterfaceProvider.Rest.Models.ApplianceModel()
            {
                ApplianceState = LanroLia.Common.InterfaceProvider.Rest.Mappers.ApplianceStateMapper.FromState(_managementService.ApplianceState)
            };
            
            return OkOrNotFound(savedServiceRoot);
        }
        /// <summary>
        /// Trigger appliance to upgrade mode 
        /// </summary>
        [HttpPost, AllowAnonymous, Route("prepareForUpgrade"), ProducesResponseType(typeof(void), 200)]
        [ProducesResponseType(typeof(Common.Data.Model.Platform.ErrorModel), 400)]
        [ProducesResponseType(typeof(Common.Data.Model.Platform.ErrorModel), 403)]
        [ProducesResponseType(typeof(Common.Data.Model.Platform.ErrorModel), 500)]
        public virtual IActionResult PrepareForUpgrade()
        {
            if (_managementService == null)
            {
                _logger?.Info("Appliance management service not found!");
                throw new Exception();
            }

            // Runs within the request; 200 is returned only after this call comes back without
            // throwing.
            _managementService.PrepareApplianceForUpgrade();

            return Ok();
        }

        /// <summary>
        /// Called when appliance environment changed externally
        /// </summary>
        [HttpPost, AllowAnonymous, Route("environmentChanged"), ProducesResponseType(typeof(VCenterSessionValidationResult), 200)]
        [ProducesResponseType(typeof(Common.Data.Model.Platform.ErrorModel), 400)]
        [ProducesResponseType(typeof(Common.Data.Model.Platform.ErrorModel), 500)]
        public virtual IActionResult ApplianceChanged([FromBody]ApplianceChanges changes)
        {
            // A null body is answered with 400 after the route start is logged without details.
            if (changes == null)
            {
                LogRouteStart();
                return BadRequest();
            }

            // The interface part logs the new ManagementInterface value when it changed and the
            // boolean otherwise; for example, an unchanged interface logs
            // ManagementInterface:'False'.
            LogRouteStart($"[ManagementInterface:'{(changes.ManagementInterfaceChanged ? changes.ManagementInterface : changes.ManagementInterfaceChanged)}'" + 
                            $"ApplianceName:'{changes.ApplianceNameChanged}', TimeZone:'{changes.TimeZoneChanged}']");

            // The three flags are checked independently, so one request can trigger up to three
            // reactions, always in the order time zone, name, management interface.
            if (changes.TimeZoneChanged)
            {
                _managementService.TimeZoneChangedExternally();
            }

            if (changes.ApplianceNameChanged)
            {
                // Skipped without notice when IPluginService is not available.
                Service<IPluginService>()?.Notify.OnApplianceNameChanged();
            }

            if (changes.ManagementInterfaceChanged)
            {
                // Called without an address, so the ipAddress parameter takes its default of null.
                Service<IPluginService>()?.Notify.OnApplianceManagementInterfaceChanged();
            }

            LogRouteEnd();

            return Ok();
        }

        /// <summary>
        /// Reads default vCenter User.
        /// </summary>
        /// <returns>The default VCenter user.</returns>
        [HttpGet, AllowAnonymous, Route("defaultVCenterUser"), ProducesResponseType(typeof(VCenterUser), 200)]
        [ProducesResponseType(typeof(Common.Data.Model.Platform.ErrorModel), 500)]
        [ProducesResponseType(typeof(Common.Data.Model.Platform.ErrorModel), 503)]
        public virtual IActionResult GetDefaultVCenterUser()
        {
            // Must be initialised here, because the null-conditional call can skip GetDefaultUser
            // and leave the out argument unassigned.
            Common.Data.Model.Platform.ErrorModel error = null;
            var user = Service<IPluginService>()?.GetDefaultUser(out error);
            // A null user with a null error, including the case of a missing service, is mapped
            // from NotFound. Otherwise the error's own code picks the HTTP status, and the error
            // is returned as the body.
            if (user == null)
                return ErrorCode(Common.InterfaceProvider.Rest.ErrorCodeMapper.ToHttpStatusCode(error?.ErrorCode ?? LanroLia.Common.Data.Model.Platform.ErrorModel.ErrorCodeEnum.NotFound), error);
    
             
            return Ok(user);
        }

        /// <param name="user">Default vCenter user for the appliance.</param>
        /// <summary>
        /// Change default vCenter user
        /// </summary>
        [HttpPut, AllowAnonymous, Route("defaultVCenterUser")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(Common.Data.Model.Platform.ErrorModel), 400)]
        [ProducesResponseType(typeof(Common.Data.Model.Platform.ErrorModel), 401)]
        [ProducesResponseType(typeof(Common.Data.Model.Platform.ErrorModel), 403)]
        [ProducesResponseType(typeof(Common.Data.Model.Platform.ErrorModel), 500)]
        [ProducesResponseType(typeof(Common.Data.Model.Platform.ErrorModel), 503)]
        public virtual IActionResult EditDefaultVCenterUser([FromBody] VCenterUser user)
        {
            Common.Data.Model.Platform.ErrorModel error = null;
            // Comparing with true treats both a false result and a missing service, where the call
            // yields null, as failure.
            if (Service<IPluginService>()?.SetDefaultUser(user, out error) != true)
            {
                return ErrorCode(Common.InterfaceProvider.Rest.ErrorCodeMapper.ToHttpStatusCode(error?.ErrorCode ?? LanroLia.Common.Data.Model.Platform.ErrorModel.ErrorCodeEnum.NotFound), error);
            }
            return Ok();
        }
        #endregion
    }
}
