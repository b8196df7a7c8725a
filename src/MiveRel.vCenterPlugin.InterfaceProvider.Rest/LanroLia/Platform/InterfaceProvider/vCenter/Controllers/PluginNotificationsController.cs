using LanroLia.Common.InterfaceProvider.Rest;
using LanroLia.Common.InterfaceProvider.Rest.DataServices;
using LanroLia.Common.InterfaceProvider.Rest.Models;
using LanroLia.Common;
using MiveRel.vCenterPlugin.Common.Controllers;
using MiveRel.vCenterPlugin.InterfaceProvider.Rest.Models;
using LanroLia.Platform.InterfaceProvider.vCenter.DataServices;

using System.ComponentModel.DataAnnotations;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Net;
using LanroLia.Common.Log;

namespace LanroLia.Platform.InterfaceProvider.vCenter.Controllers;

[Route("api/v1/notifications")]
public class PluginNotificationsController : VCenterController
{
    public PluginNotificationsController(IPlatform platform, IDataServiceRepository repository) : base(platform, repository, new ServiceRoot())
    {
        _logger = PlatformLogManager.GetDefaultLogger("REST.Api.Notifications");
    }

    #region HTTP_POST
    /// <summary>
    /// Process notification for current plugin appliance to become an active one
    /// Called by plugin on current appliance once (by config or by UI command)
    /// </summary>
    /// <returns></returns>
    [HttpPost]
    [Route("cluster/onApplianceActive")]
    [ProducesResponseType((int)HttpStatusCode.Accepted)]
    public virtual IActionResult OnCurrentPluginApplianceActive()
    {
        Service<IPluginService>()?.Notify.OnApplianceActive();
        return Accepted();
    }

    /// <summary>
    /// Called when changed plugin\appliance appliance configuration (ex: management IP changed / NTP changed / DNS changed, etc)
    /// </summary>
    /// <param name="appliances"></param>
    /// <returns>202 (Accepted)</returns>
    [HttpPost]
    [Route("cluster/onApplianceChanged")]
    [ProducesResponseType((int)HttpStatusCode.Accepted)]
    public virtual IActionResult OnApplianceConfigurationChanged([FromBody]PluginConfiguration appliances)
    {
        Service<IPluginService>()?.Notify.OnApplianceManagementInterfaceChanged(null);
        return Accepted();
    }
    #endregion
}
