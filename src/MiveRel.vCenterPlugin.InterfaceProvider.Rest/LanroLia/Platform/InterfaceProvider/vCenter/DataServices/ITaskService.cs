/*
 * Declares task lookups: one task's information by its string identifier, or the whole task
 * collection.
 */
using LanroLia.Common.Data.Model.Platform;
using LanroLia.Common.InterfaceProvider.Rest.DataServices;

using MiveRel.vCenterPlugin.InterfaceProvider.Rest.Models;

namespace LanroLia.Platform.InterfaceProvider.vCenter.DataServices
{
    public interface ITaskService : IDataService
    {
        TaskInfo GetSpecifiedTaskInfo(string taskId);
        TaskCollection GetTasks();
    }
}
