/*
 * Serves cluster-wide plugin endpoints: info on the appliances attached to the cluster, health of
 * a single appliance by IP, a heartbeat, the cluster certificate and its details, and master
 * appliance info. Each route gets IPluginService through Service<T>(). Most error-capable routes
 * share one pattern: the service returns null and sets an ErrorModel out parameter,
 * ErrorCodeMapper converts its code to an HTTP status, and a missing ErrorModel falls back to
 * HttpErrorHandlerNotAvailible. The heartbeat route returns at once, while plugin validation, and
 * possibly an unbind, continues on a thread-pool task.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.ComponentModel.DataAnnotations;
using LanroLia.Common;
using LanroLia.Common.Data.Model.Platform;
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

/// <summary>
/// Every action below inherits the api/v1/cluster prefix and declares JSON as its response content
/// type.
/// </summary>
[Produces("application/json")]
[Route("api/v1/cluster")]
/* 
 * We establish controller for appliance, because only this controller will be mapped into main vCenter web server
 * Appliance controller is needed only to get some default info and redirect user ti appliance REST, 
 * that will manage all the other actions
 * */
public class PluginClusterController : VCenterController
{
    #region ctor
    
    public PluginClusterController(IPlatform platform, IDataServiceRepository repository) : base(platform, repository, new ServiceRoot())
    {
        // All cluster routes log through this logger name.
        _logger = PlatformLogManager.GetDefaultLogger("REST.Api.Appliances");
    }

    #endregion
    #region GET
    /// <summary>
    /// Gets info about all appliances connected to current (on that particular appliance since only one appliance has Cluster service)
    /// </summary>
    /// <returns></returns>
    [HttpGet("appliances")]
    [ProducesResponseType(200, Type = typeof(PluginApplianceInfo))]
    [ProducesResponseType(500, Type = typeof(ErrorModel))]
    public virtual IActionResult GetAppliancesInfo()
    {
        LogRouteStart();
        try
        {
            // The vCenter session is passed straight to the service without a null check here; the
            // service's out error decides the failure response.
            var result = Service<IPluginService>().GetClusterAppliancesInfo(GetVCenterAuthInfo(), out var errorStatus);
            if (result != null)
                return Ok(result);

            // If the service returned null without an error, the fallback code
            // HttpErrorHandlerNotAvailible is mapped to the HTTP status.
            return ErrorCode(ErrorCodeMapper.ToHttpStatusCode(errorStatus?.ErrorCode ?? ErrorModel.ErrorCodeEnum.HttpErrorHandlerNotAvailible), errorStatus);
        }
        finally
        {
            LogRouteEnd();
        }
    }

    [HttpGet("health/appliances")]
    [ProducesResponseType(200, Type = typeof(PluginApplianceHealthInfo))]
    [ProducesResponseType(500)]
    public IActionResult GetApplianceHealth([Required][FromQuery] string ip)
    {
        LogRouteStart();
        if (string.IsNullOrEmpty(ip))
        {
            return ErrorCode(500, "Health check is not implemented for range of appliances. Specify IP of appliance to check the health");
        }
        //Remove range options, if any
        ip = ip.Split('-')[0];

        var authInfo = GetVCenterAuthInfo();
        // Without a vCenter session the health check is not attempted; an error is logged and 500
        // is returned.
        if (authInfo == null)
        {
            _logger?.Error($"Invalid vCenter session passed! Appliance health can't be checked.");
            return ErrorCode(500, "Invalid vCenter authentication passed");
        }

        // The service returns an indexable collection, and only its first element is sent back to
        // the caller.
        var info = Service<IPluginService>()?.GetApplianceHealth(ip, authInfo);
        LogRouteEnd();
        return Ok(info[0]);
    }
    #endregion

    #region POST
    [HttpPost("tweak/pulse")]
    [ProducesResponseType(200, Type = typeof(PluginApplianceHealthInfo))]
    [ProducesResponseType(500)]
    public IActionResult PulseAppliance()
    {
        LogRouteStart();
        //Pulse method technically should not return any value, it is for heart-beat purpose to support "constant" connection to plugin from REST
        //But since there can be some issues - we should better validate plugin while heart-beating it from REST, and unbind one of them
        //from vCenter, if they are inconsistent
        _ = Task.Run(() =>
        {
            // This runs on the thread pool after the response is sent, and the task is discarded,
            // so its outcome and any exception never reach the caller. Only the PluginDetached and
            // PluginNotInstalled results trigger an unbind; any other status leaves the binding as
            // it is.
            var validate = Service<IPluginService>()?.ValidatePluginInstallation();
            if ((validate == PluginSetupValidationStatus.PluginDetached) ||
                (validate == PluginSetupValidationStatus.PluginNotInstalled))
            {
                //Unbind entire cluster
                Service<IPluginService>()?.UnbindCurrentAppliance();
            }
        });
        // The end entry is written before validation finishes, so it records only that the
        // background work began.
        LogRouteEnd("'async validation started'");
        return Ok();
    }

    
    #endregion

    #region GET_Certificate









    #endregion

    [HttpGet("certificate")]
    [ProducesResponseType(200, Type = typeof(ClusterSecurityData))]
    [ProducesResponseType(401, Type = typeof(ErrorModel))]
    [ProducesResponseType(404, Type = typeof(ErrorModel))]
    [ProducesResponseType(500, Type = typeof(ErrorModel))]
    public IActionResult GetClusterCertificate()
    {
        // This route authenticates the calling appliance rather than a vCenter session; the
        // caller's Ip goes into the start log, or nothing if authInfo is null.
        var authInfo = GetApplianceAuthInfo();

        LogRouteStart("Request from '" + (authInfo?.Ip) + "'");
        // err needs an initial value because the null-conditional call may skip the method
        // entirely, and then the out argument is never assigned.
        ErrorModel? err = null;
        var result = Service<IPluginService>()?.GetClusterSecurityData(authInfo, out err);
        // The end entry carries the error message only when no security data came back; on success
        // it is logged with null.
        LogRouteEnd(result != null ? null : "Error: " + err?.Message);
        if (result == null)
        {
            return ErrorCode(ErrorCodeMapper.ToHttpStatusCode(err?.ErrorCode ?? ErrorModel.ErrorCodeEnum.HttpErrorHandlerNotAvailible), err);
        }
        return Ok(result);
    }

    [HttpGet("certificate/info")]
    [ProducesResponseType(200, Type = typeof(CertificateInfo))]
    [ProducesResponseType(500, Type = typeof(ErrorModel))]
    public IActionResult GetClusterCertificateInfo()
    {
        LogRouteStart();
        ErrorModel? err = null;
        // Unlike the certificate route above, this call takes no authentication, only the out
        // error.
        var result = Service<IPluginService>()?.GetClusterCertificateInfo(out err);
        LogRouteEnd(result != null ? null : "Error: " + err?.Message);
        if (result == null)
        {
            return ErrorCode(ErrorCodeMapper.ToHttpStatusCode(err?.ErrorCode ?? ErrorModel.ErrorCodeEnum.HttpErrorHandlerNotAvailible), err);
        }
        return Ok(result);
    }
    
    [HttpGet("appliance")]
    [ProducesResponseType(200, Type = typeof(PluginApplianceInfo))]
    [ProducesResponseType(500, Type = typeof(ErrorModel))]
    public IActionResult GetMasterApplianceInfo()
    {
        LogRouteStart();
        ErrorModel? err = null;
        // true is passed here, whereas the appliance controller's info route passes false to the
        // same service method.
        var result = Service<IPluginService>()?.GetApplianceInfo(true, out err);
        LogRouteEnd(result != null ? null : "Error: " + err?.Message);
        if (result == null) return ErrorCode(ErrorCodeMapper.ToHttpStatusCode(err?.ErrorCode ?? ErrorModel.ErrorCodeEnum.HttpErrorHandlerNotAvailible), err);

        return Ok(result);
    }

}
