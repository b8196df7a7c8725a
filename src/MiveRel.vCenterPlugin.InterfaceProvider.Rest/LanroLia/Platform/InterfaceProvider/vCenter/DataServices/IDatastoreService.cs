/*
 * Declares datastore operations that run against a vCenter session: creating VMFS or NFS
 * datastores and rescanning a datacenter, each of which returns a TaskModel, plus finding the
 * datastore behind a virtual device.
 */
using LanroLia.Common.Data.Model.Platform;
using LanroLia.Common.InterfaceProvider.Rest.DataServices;

using MiveRel.vCenter.Utils.DTO;

using MiveRel.vCenterPlugin.InterfaceProvider.Rest.Models;

namespace LanroLia.Platform.InterfaceProvider.vCenter.DataServices
{
    public interface IDatastoreService : IDataService
    {
        /// <summary>
        /// The compiler chooses between the two CreateDatastore overloads by the config type, VMFS
        /// or NFS.
        /// </summary>
        TaskModel CreateDatastore(DtoPluginApiSessionInfo session, VmfsDatastoreCreateConfig dsConfig);
        TaskModel CreateDatastore(DtoPluginApiSessionInfo session, NfsDatastoreCreateConfig dsConfig);
        TaskModel RescanDatacenter(DtoPluginApiSessionInfo session, DatastoreRescanConfig dsRescanConfig);
        Datastore FindDatastoreByVirtualDevice(DtoPluginApiSessionInfo session, VirtualDeviceModel deviceInfo);
    }
}
