/*
 * Exposes datastore operations as POST endpoints that each take a JSON body. Every route follows
 * the same path: read the caller's vCenter authentication from the request, log the route start
 * with the gateway URL, and pass the authentication and body to the IDatastoreService supplied by
 * the base controller's Service property. The service's return value is then logged as the route
 * end and sent back with Ok.
 */
using MiveRel.vCenter.Utils.DTO;
using MiveRel.vCenterPlugin.Common.Controllers;
using LanroLia.Common.DTO;
using LanroLia.Common.InterfaceProvider.Rest;
using LanroLia.Common.InterfaceProvider.Rest.DataServices;
using MiveRel.vCenterPlugin.InterfaceProvider.Rest.DataServices;
using MiveRel.vCenterPlugin.InterfaceProvider.Rest.Models;
using LanroLia.Common;
using LanroLia.Common.InterfaceProvider.Rest.Models;
using LanroLia.DTO;
using LanroLia.Platform.InterfaceProvider.vCenter.DataServices;
using LanroLia.ProfileProviders.VirtualMachines;
using LanroLia.ProfileProviders.Workspaces;
using LanroLia.VirtualMachines.Storage;
using MiveRel.vCenterPlugin.Common.DTO;
using System.ComponentModel.DataAnnotations;


using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Net;
using LanroLia.Common.Data.Model.Platform;
using LanroLia.Common.Log;

namespace LanroLia.Platform.InterfaceProvider.vCenter.Controllers
{
    /// <summary>
    /// Controller class for Datastores
    /// </summary>
    [Route("api/v1/datastores")]
    public class DatastoresController : VCenterModelController<IDatastoreService>
    {
        /// <summary>
        /// The base receives a new ServiceRoot together with the injected platform and repository.
        /// The logger is assigned here so that every LogRouteStart and LogRouteEnd call in this
        /// controller writes under the same logger name.
        /// </summary>
        public DatastoresController(IPlatform platform, IDataServiceRepository repository) : base(platform, repository, new ServiceRoot())
        {
            _logger = PlatformLogManager.GetDefaultLogger("REST.Api.Datastores");


        }
        /// <summary>
        /// A null session still produces a start entry, with empty text, so each route logs its
        /// start whether or not a vCenter session was resolved. When a session exists, only its
        /// gateway URL is logged.
        /// </summary>
        protected void LogRouteStartWithSessionData(DtoPluginApiSessionInfo info)
        {
            if (info != null)
                LogRouteStart($"vCenter url '{info.GatewayUrl}'");
            else
                LogRouteStart("");
        }

        #region HTTP_POST
        /// <summary>
        /// Create new datastore placed on LUN from iSCSI
        /// </summary>
        /// <param name="dsSpec"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("createVmfs")]
        [ProducesResponseType(typeof(TaskModel), (int)HttpStatusCode.Accepted)]
        public virtual IActionResult CreateVmfsDatastore([FromBody] VmfsDatastoreCreateConfig dsSpec)
        {
            // authInfo is not checked for null here; it reaches the service unchanged, and only
            // the start log message differs.
            var authInfo = GetVCenterAuthInfo();

            LogRouteStartWithSessionData(authInfo);
            // The VMFS and NFS routes call the same service method name with different body types,
            // so C# overload resolution on the spec type selects which service implementation
            // runs.
            var result = Service.CreateDatastore(authInfo, dsSpec);
            LogRouteEnd(result);
            return Ok(result);
        }
        /// <summary>
        /// Creates new datastore placed on NFS node
        /// </summary>
        /// <param name="dsSpec"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("createNfs")]
        [ProducesResponseType(typeof(TaskModel), (int)HttpStatusCode.Accepted)]
        public virtual IActionResult CreateNfsDatastore([FromBody] NfsDatastoreCreateConfig dsSpec)
        {
            var authInfo = GetVCenterAuthInfo();

            LogRouteStartWithSessionData(authInfo);
            // Same flow as the VMFS route; only the body type differs, and that type decides which
            // CreateDatastore overload is called.
            var result = Service.CreateDatastore(authInfo, dsSpec);
            LogRouteEnd(result);
            return Ok(result);
        }
        /// <summary>
        /// Find Datastore with path suitable (can wholly contain) to provided VD
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("findDatastoreByVirtualDevice")]
        [ProducesResponseType(typeof(Datastore), (int)HttpStatusCode.OK)]
        public virtual IActionResult FindDatastoreByVirtualDevice([FromBody] VirtualDeviceModel device)
        {
            var authInfo = GetVCenterAuthInfo();

            LogRouteStartWithSessionData(authInfo);
            // The virtual device from the body is passed through unchanged, and the service's
            // result becomes the response body as is.
            var result = Service.FindDatastoreByVirtualDevice(authInfo, device);
            LogRouteEnd(result);
            return Ok(result);
        }
        /// <summary>
        /// Rescan datastore (by id)
        /// </summary>
        /// <param name="rescanConfig"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("rescan")]
        [ProducesResponseType(typeof(TaskModel), (int)HttpStatusCode.Accepted)]
        public virtual IActionResult RescanDatastore([FromBody] DatastoreRescanConfig rescanConfig)
        {
            var authInfo = GetVCenterAuthInfo();

            LogRouteStartWithSessionData(authInfo);
            // The rescan body is forwarded as received to the service's RescanDatacenter method.
            // Its return value is both what LogRouteEnd records and what the client receives.
            var result = Service.RescanDatacenter(authInfo, rescanConfig);
            LogRouteEnd(result);
            return Ok(result);
        }
        #endregion
    }
}
