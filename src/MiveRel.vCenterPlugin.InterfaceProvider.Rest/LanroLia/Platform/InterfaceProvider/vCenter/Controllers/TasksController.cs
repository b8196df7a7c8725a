/*
 * Exposes a REST endpoint under api/v1/tasks that returns one platform task by its identifier.
 * Lookups go to the IPlatformTaskService that the generic base controller provides through
 * Service, and the base also receives a new ServiceRoot as its root object.
 */
using Microsoft.AspNetCore.Mvc;

using System.ComponentModel.DataAnnotations;

using LanroLia.Common.Data.Model.Platform;
using LanroLia.Common.DataConverter;
using LanroLia.Common;
using LanroLia.Common.InterfaceProvider.Rest.DataServices;
using LanroLia.Common.InterfaceProvider.Rest.Models;

using MiveRel.vCenterPlugin.Common.Controllers;
using MiveRel.vCenterPlugin.InterfaceProvider.Rest.Models;
using LanroLia.Common.Log;

namespace LanroLia.Platform.InterfaceProvider.vCenter.Controllers
{
    [Route("api/v1/tasks")]
    public class TasksController : VCenterModelController<IPlatformTaskService>
    {
        #region base methods overrides

        public TasksController(IPlatform platform, IDataServiceRepository repository) :
            base(platform, repository, new ServiceRoot())
        {
            // Logs under "REST.Api.Tasks", a separate logger from the root controller's
            // "REST.Api".
            _logger = PlatformLogManager.GetDefaultLogger("REST.Api.Tasks");
        }
        #endregion

        #region Service Methods
        /// <summary>
        /// Gets the information about the task by specified task ID.
        /// </summary>
        /// <returns>The object with the task information.</returns>
        [HttpGet("{taskId}"), ProducesResponseType(typeof(TaskModel), 200)]
        [ProducesResponseType(typeof(ErrorModel), 400)]
        [ProducesResponseType(typeof(ErrorModel), 401)]
        [ProducesResponseType(typeof(ErrorModel), 403)]
        [ProducesResponseType(typeof(ErrorModel), 404)]
        [ProducesResponseType(typeof(ErrorModel), 500)]
        public virtual IActionResult GetTask([FromRoute][Required]string taskId)
        {
            // The taskId is passed to OkOrNotFound together with the lookup result.
            return OkOrNotFound(Service.GetTask(taskId), taskId);
        }
        #endregion
    }
}
