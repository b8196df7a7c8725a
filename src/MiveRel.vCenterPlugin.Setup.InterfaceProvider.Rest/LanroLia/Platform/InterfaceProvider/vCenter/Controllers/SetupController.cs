using Microsoft.AspNetCore.Mvc;
using LanroLia.Common;
using LanroLia.Common.InterfaceProvider.Rest.DataServices;
using LanroLia.Common.Log;
using LanroLia.Platform.InterfaceProvider.vCenter.Common.Auth;
using LanroLia.Platform.InterfaceProvider.vCenter.DataServices;
using LanroLia.Platform.InterfaceProvider.vCenter.Models.Model;
using MiveRel.vCenter.Utils.Models;
using MiveRel.vCenterPlugin.Common.Controllers;
using MiveRel.vCenterPlugin.InterfaceProvider.Rest.Models;
using MiveRel.vCenterPlugin.Setup.Rest.Models;
using LanroLia.Common.Data.Model.Platform;
using System.ComponentModel.DataAnnotations;

namespace LanroLia.Platform.InterfaceProvider.vCenter.Controllers
{
    [Route("api/v1/setup")]
	[Authorize]
    public class SetupController : VCenterModelController<IPluginSetupService>
    {
        public SetupController(IPlatform platform, IDataServiceRepository repository) : base(platform, repository, new ServiceRoot())
        {
            _logger = PlatformLogManager.GetDefaultLogger();
        }

        protected void LogRouteStartWithUserData(VCenterCredentials clusterCreds) =>
            LogRouteStart("User '" + (clusterCreds?.Login ?? "undefined") + "'");

        /// <summary>
        /// Show plugin settings
        /// </summary>
        /// <response code="200">Success</response>
        /// <response code="400">Operation failed</response>
        /// <response code="403">No rights to perform operation</response>
        /// <response code="404">Operation resource not found</response>
        /// <response code="500">Internal server error</response>
        [HttpGet]
        [ProducesResponseType(typeof(PluginSettings), 200)]
        [ProducesResponseType(typeof(ErrorModel), 400)]
        [ProducesResponseType(typeof(ErrorModel), 403)]
        [ProducesResponseType(typeof(ErrorModel), 404)]
        [ProducesResponseType(typeof(ErrorModel), 500)]
        [ApiExplorerSettings(IgnoreApi = true)]
        public virtual IActionResult GetSettings()
        {
	        return Ok(new PluginSettings());
        }

        /// <summary>
        /// Deploy plugin step
        /// </summary>
        /// <response code="201">task created successfully</response>
        /// <response code="400">Bad request object</response>
        /// <response code="403">No rights to perform command</response>
        /// <response code="500">Internal server error</response>
        [HttpPost, Route("deploy"), ProducesResponseType(typeof(TaskModel), 201)]
        public virtual IActionResult Deploy([FromBody, Required]PluginDeploySettings deploySettings)
        {
			LogRouteStartWithUserData(deploySettings.vCenter);

			var task = Service.InstallPlugin(deploySettings);

			LogRouteEnd(task);

			return Created("tasks/" + task.Id, task);
        }

        /// <summary>
        /// Upgrade plugin step
        /// </summary>
        /// <response code="201">Upgrade process started</response>
        /// <response code="400">Bad request object</response>
        /// <response code="403">No rights to perform command</response>
        /// <response code="500">Internal server error</response>
        [HttpPost, Route("upgrade"), ProducesResponseType(typeof(TaskModel), 201)]
        [ApiExplorerSettings(IgnoreApi = true)]
        public virtual IActionResult Upgrade([FromBody, Required]PluginUpgradeSettings upgradeSettings)
        {
			LogRouteStartWithUserData(upgradeSettings.vCenter);

			var task = Service.UpgradePlugin(upgradeSettings);

			LogRouteEnd(task);

			return Created("tasks/" + task.Id, task);
        }

        /// <summary>
        /// Remove plugin step
        /// </summary>
        /// <response code="201">Remove comand succefully created</response>
        /// <response code="403">No rights to remove plugin</response>
        /// <response code="500">Internal server error</response>
        [HttpPost, Route("remove"), ProducesResponseType(typeof(TaskModel), 201)]
        public virtual IActionResult Remove([FromBody(EmptyBodyBehavior = Microsoft.AspNetCore.Mvc.ModelBinding.EmptyBodyBehavior.Allow)] PluginRemoveSettings? removeSettings = null)
        {
			LogRouteStartWithUserData(removeSettings?.vCenter);

			var task = Service.UnInstallPlugin(removeSettings);

			LogRouteEnd(task);

			return Created("tasks/" + task.Id, task);
        }

        /// <summary>
        /// Validate vCenter credentials
        /// </summary>
        /// <returns>Validation report</returns>
        /// <response code="200">Successful validation</response>
        /// <response code="404">vCenter server not found</response>
        /// <response code="403">Wrong user rights</response>
        /// <response code="500">Internal server error</response>
        [HttpPost, Route("validateVcenterCreds")]
        [ProducesResponseType(typeof(ErrorModel), 500)]
        [ProducesResponseType(typeof(VCenterValidationInfo), 200)]
        public virtual IActionResult Validate([FromBody, Required]VCenterCredentials clusterCreds)
        {
			LogRouteStartWithUserData(clusterCreds);

			var info = Service.ValidateConnection(clusterCreds);

			LogRouteEnd(info);

			return Ok(info);
        }

        [HttpPost, Route("state"), ProducesResponseType(typeof(ErrorModel), 500)]
        public virtual IActionResult SaveWizardState([FromBody, Required] object state)
        {
            Service.SaveState(state);

            return Ok();
        }

        [HttpGet, Route("state"), ProducesResponseType(typeof(ErrorModel), 500), ProducesResponseType(typeof(object), 200)]
        public virtual IActionResult GetWizardState()
        {
            var state = Service.GetState();

            return Ok(state);
        }

        #region Plugin
        /// <summary>
        /// Check plugin installation status on the server 
        /// </summary>
        /// <returns>Plugin Interface installation data</returns>
        /// <response code="200">Successful check operation</response>
        /// <response code="404">The host is unavailable or a false vCenter server name was specified</response>
        /// <response code="500">Internal server error</response>
        [HttpPost, Route("checkPluginInstalled")]
        [ProducesResponseType(typeof(PluginRegistrationInfo), 200)]
        [ProducesResponseType(typeof(ErrorModel), 500)]
        public virtual IActionResult CheckPluginInstalled([FromBody]VCenterCredentials clusterCreds)
        {
			LogRouteStartWithUserData(clusterCreds);

			var info = Service.CheckInstalledPlugin(clusterCreds);

			LogRouteEnd(info);

			if (info != null)
            {
                return Ok(info);
            }
            else
            {
                return StatusCode(200, new
                {
                    PluginRegistry = true
                });
            }
        }

        /// <summary>
        /// Validate Plugin IP address
        /// </summary>
        /// <returns>Validation report</returns>
        [HttpPost, Route("validatePluginIp")]
        [ProducesResponseType(typeof(PluginInterfaceValidationResult), 200)]
        [ProducesResponseType(typeof(ErrorModel), 500)]
        public virtual IActionResult ValidatePluginIp([FromBody, Required] PluginInterfaceSettings pluginInterface)
        {
            var validationResult = Service.ValidatePluginIp(pluginInterface);
            return Ok(validationResult);
        }

        #endregion

        #region Setup
        [HttpGet, Route("pluginBuildInfo"), ProducesResponseType(typeof(PluginBuildInfo), 200)]
        public virtual IActionResult GetPluginBuildInfo()
        {
            var info = Service.GetPluginBuildInfo();
            return Ok(info);
        }

        [HttpGet, Route("applianceInfo"), ProducesResponseType(typeof(ApplianceInfo), 200)]
        public virtual IActionResult GetApplianceInfo()
        {
            var info = Service.GetApplianceInfo();
            return Ok(info);
        }
        #endregion
    }
}
