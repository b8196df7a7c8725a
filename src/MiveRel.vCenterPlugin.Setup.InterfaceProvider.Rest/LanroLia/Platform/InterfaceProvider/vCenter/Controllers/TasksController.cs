using System.ComponentModel.DataAnnotations;
using LanroLia.Common.Data.Model.Platform;
using LanroLia.Common.Log;
using MiveRel.vCenterPlugin.InterfaceProvider.Rest.Models;
using LanroLia.Common.InterfaceProvider.Rest.DataServices;
using LanroLia.Platform.InterfaceProvider.vCenter.DataServices;
using LanroLia.Common;
using Microsoft.AspNetCore.Mvc;
using LanroLia.Common.InterfaceProvider.Rest.Controllers;
using LanroLia.Platform.InterfaceProvider.vCenter.Helpers;
using LanroLia.Platform.InterfaceProvider.vCenter.Common.Auth;

namespace LanroLia.Platform.InterfaceProvider.vCenter.Controllers
{
    [Route("api/v1/tasks")]
	[Authorize]
    public class TasksController : ModelController<IPlatformTaskService>
    {
        public TasksController(IPlatform platform, IDataServiceRepository repository) : base(platform, repository, new ServiceRoot())
        {
            _logger = PlatformLogManager.GetDefaultLogger();
        }

        /// <summary>
        /// Get an information about the specified task.
        /// </summary>
        /// <param name="taskId">Task identifier to get an information about</param>
        /// <response code="200">Success</response>
        /// <response code="400">Bad request object</response>
        /// <response code="401">No rights to perform operation</response>
        /// <response code="403">No rights to perform operation</response>
        /// <response code="404">Task does not exists or type of relative object found is not compatible</response>
        /// <response code="500">Internal server error</response>
        [HttpGet("{taskId}")]
        [ProducesResponseType(typeof(TaskModel), 200)]
        [ProducesResponseType(typeof(ErrorModel), 400)]
        [ProducesResponseType(typeof(ErrorModel), 401)]
        [ProducesResponseType(typeof(ErrorModel), 403)]
        [ProducesResponseType(typeof(ErrorModel), 404)]
        [ProducesResponseType(typeof(ErrorModel), 500)]
        public virtual IActionResult GetTask([FromRoute, Required]string taskId)
        {
            TaskModel output = null;

            if (!string.IsNullOrEmpty(taskId) && taskId != "undefined")
            {
                output = Service.GetTask(taskId);
            }

            return OkOrNotFound(output, taskId);
        }

        /// <summary>
        /// Cancel the specified running task.
        /// </summary>
        /// <param name="taskId">Task identifier to cancel</param>
        /// <response code="200">Success</response>
        /// <response code="400">Bad request object</response>
        /// <response code="401">No rights to perform operation</response>
        /// <response code="403">No rights to perform operation</response>
        /// <response code="404">Task does not exists or type of relative object found is not compatible</response>
        /// <response code="500">Internal server error</response>
        [HttpDelete("{taskId}")]
        [ProducesResponseType(typeof(TaskModel), 200)]
        [ProducesResponseType(typeof(ErrorModel), 400)]
        [ProducesResponseType(typeof(ErrorModel), 401)]
        [ProducesResponseType(typeof(ErrorModel), 403)]
        [ProducesResponseType(typeof(ErrorModel), 404)]
        [ProducesResponseType(typeof(ErrorModel), 500)]
        public virtual IActionResult CancelTask([FromRoute, Required]string taskId)
        {
            TaskModel output = Service.CancelTask(taskId);
            return Ok(output);
        }
    }
}
