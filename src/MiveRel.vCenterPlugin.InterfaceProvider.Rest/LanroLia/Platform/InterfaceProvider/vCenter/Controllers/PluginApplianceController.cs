/*
 * Handles appliance-level actions requested from the UI. Each route resolves IPluginService
 * through the base controller's Service<T>() and brackets its work with LogRouteStart and
 * LogRouteEnd. The info route returns the appliance info, or turns the service's error status into
 * an HTTP status code. The unbind route detaches the current appliance, and the pulse route checks
 * the plugin installation against the vCenter identified by the request's authentication.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.ComponentModel.DataAnnotations;
using LanroLia.Common;
using LanroLia.Common.Data.Model.Platform;
using LanroLia.Common.Exceptions;
using LanroLia.Common.InterfaceProvider.Rest;
using LanroLia.Common.InterfaceProvider.Rest.DataServices;
using LanroLia.Common.InterfaceProvider.Rest.Models;
using LanroLia.Common.Log;
using LanroliaClient.Core;
using MiveRel.vCenter.Utils.DTO;
using MiveRel.vCenterPlugin.Common.Controllers;
using MiveRel.vCenterPlugin.Common.DTO;
using MiveRel.vCenterPlugin.Common.Models;
using MiveRel.vCenterPlugin.Common.Multiappliance.Models;
using MiveRel.vCenterPlugin.Common.StorageBrowser.Models;
using MiveRel.vCenterPlugin.InterfaceProvider.Rest.DataServices;
using MiveRel.vCenterPlugin.InterfaceProvider.Rest.Models;
using LanroLia.Platform.InterfaceProvider.vCenter.DataServices;
using AutoMapper;
using LanroLia.Common.Configuration;

namespace LanroLia.Platform.InterfaceProvider.vCenter.Controllers;

/* Inner actions with Plugin Appliance fromm UI*/
[Produces("application/json")]
[Route("api/v1/appliance")]
public class PluginApplianceController : VCenterController
{
    #region ctor
    
    public PluginApplianceController(IPlatform platform, IDataServiceRepository repository) : base(platform, repository, new ServiceRoot())
    {
        // Every route in this controller logs through this logger name.
        _logger = PlatformLogManager.GetDefaultLogger("REST.Api.Appliance");
    }

    #endregion
    #region GET
    /// <summary>
    /// Gets info about current and connected (if required) appliances
    /// </summary>
    /// <returns></returns>
    [HttpGet]
    [ProducesResponseType(200, Type = typeof(PluginApplianceInfo))]
    [ProducesResponseType(500, Type = typeof(ErrorModel))]
    public virtual IActionResult GetApplianceInfo()
    {
        LogRouteStart();
        try
        {
            // false is passed as the first argument here, whereas the cluster controller's
            // master-appliance route calls the same method with true. A null result means the
            // service has filled errorStatus instead.
            var result = Service<IPluginService>().GetApplianceInfo(false, out var errorStatus);
            if (result != null)
                return Ok(result);

            // If both the result and errorStatus are null, the code falls back to
            // HttpErrorHandlerNotAvailible before mapping it to an HTTP status, so the client
            // still gets an error status. In that case the response body is the null errorStatus.
            return ErrorCode(ErrorCodeMapper.ToHttpStatusCode(errorStatus?.ErrorCode ?? ErrorModel.ErrorCodeEnum.HttpErrorHandlerNotAvailible), errorStatus);
        }
        finally
        {
            // The finally block writes the end entry on both the success return and the error
            // return.
            LogRouteEnd();
        }
    }

    #endregion

    #region POST
    /// <summary>
    /// Unbind current cluster from vCenter
    /// </summary>
    /// <returns></returns>
    [HttpPost("unbind")]
    [ProducesResponseType(200)]
    [ProducesResponseType(typeof(ErrorModel), 500)]
    public virtual IActionResult UnbindAppliance()
    {
        LogRouteStart();
        // The service call returns nothing that is checked, so the route answers 200 whenever no
        // exception is thrown.
        Service<IPluginService>().UnbindCurrentAppliance();
        LogRouteEnd();
        return Ok();
    }

    /// <summary>
    /// Check if plugin is installed on vCenter (after plugin unregistration / re-registration)
    /// </summary>
    /// <returns></returns>
    [HttpPost("plugin/pulse")]
    [ProducesResponseType(200)]
    [ProducesResponseType(500)]
    public virtual IActionResult CheckPluginInstalled()
    {
        LogRouteStart();
        var authInfo = GetVCenterAuthInfo();

        // A missing vCenter session is rejected with 500 before the plugin service is called.
        if (authInfo == null)
        {
            return ErrorCode(500, "Invalid vCenter authentication passed");
        }
        // The installation is checked against the vCenter from the request's session. A failed
        // check logs a warning and returns 500 with the same message as a missing session, so the
        // client cannot tell the two cases apart by the response.
        if (!Service<IPluginService>().ValidatePluginInstallation(authInfo))
        {
            _logger?.Warn("Plugin is not installed on target vCenter. ");
            return ErrorCode(500, "Invalid vCenter authentication passed");
        }

        LogRouteEnd();
        return Ok();
    }
    #endregion

    #region PUT
    #endregion

    #region DELETE

    #endregion
}
