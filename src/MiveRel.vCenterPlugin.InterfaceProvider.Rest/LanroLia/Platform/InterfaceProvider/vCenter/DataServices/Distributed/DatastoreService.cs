/*
 * Provides vCenter datastore operations for the plugin's REST layer: finding the datastore behind
 * a virtual device, rescanning, and creating NFS or VMFS datastores. Each operation gets a vCenter
 * API session from VCenterSessionService, keyed by the caller's session id and gateway URL. It
 * hands the vSphere work to DatastoreUtils and disconnects the session in a finally block. Rescan
 * and both create operations run as tasks through the task service, and the caller gets back the
 * mapped task model straight away, with success or failure carried in the task's result. Rescan
 * and VMFS creation ask for a session whose client timeout is raised to 300 seconds through a
 * binder callback. ToDatastoreModel turns a vSphere datastore into the REST model used by the
 * lookup and both create paths.
 */
using NLog;
using LanroLia.Common.Data.Model.Mapper;
using LanroLia.Common.Data.Model.Platform;
using LanroLia.Common.DTO;
using LanroLia.Common.Services;
using LanroLia.Common.Task;
using LanroLia.Platform.InterfaceProvider.vCenter.Components;
using LanroLia.Platform.VMware.vCenter;
using LanroLia.Utils;
using MiveRel.vCenter.Utils;
using MiveRel.vCenter.Utils.DTO;
using MiveRel.vCenter.Utils.Sessions;
using MiveRel.vCenterPlugin.Common;
using MiveRel.vCenterPlugin.Common.Appliance;
using MiveRel.vCenterPlugin.Common.Appliance.Models.Requests;
using LanroLia.Common.Log;
using LanroLia.Common.Command;
using vDataItem = LanroLia.Common.Data.Model.ModelObject;
using vDataService = LanroLia.Common.InterfaceProvider.Rest.DataServices.DistributedDataService<MiveRel.vCenterPlugin.InterfaceProvider.Rest.Models.Datastore>;
using vDataModels = MiveRel.vCenterPlugin.InterfaceProvider.Rest.Models;
using VMware.Vim;
using System.Collections.Immutable;
using LanroLia.Common.Progress;
using static LanroLia.Platform.InterfaceProvider.vCenter.DataServices.Distributed.VCenterAuthService;

namespace LanroLia.Platform.InterfaceProvider.vCenter.DataServices.Distributed
{
    using ITaskService = LanroLia.Common.Task.ITaskService;

    /// <summary>
    /// Service class provide methods to manage vCenter data-stores instances
    /// </summary>
    internal class DatastoreService : vDataService, IDatastoreService
    {
        /// <summary>
        /// Properties of VMWare objects
        /// </summary>
        public static class VimProperties
        {
            /// <summary>
            /// Datastore rescan operation specific parameters
            /// </summary>
            public static class DatastoreRescan
            {
                /// <summary>
                /// Timeout in milliseconds how long connection waits response on datastore operation
                /// </summary>
                public const int ServiceTimeoutMs = 300 * 1000;
            }

            /// <summary>
            /// Datastore VMFS create operation specific parameters
            /// </summary>
            public static class DatastoreVmfsCreate
            {
                /// <summary>
                /// Timeout in milliseconds how long connection waits response on datastore operation
                /// </summary>
                public const int ServiceTimeoutMs = 300 * 1000;
            }
        }
        #region Logging

        /// <summary>
        /// Shared by the service and its nested timeout class, so every message goes to the
        /// "VCenter.Datastore" logger.
        /// </summary>
        private static readonly ILogger Log = PlatformLogManager.GetDefaultLogger("VCenter.Datastore");

        #endregion // #region Logging

        #region Nested classes
        /// <summary>
        /// Class to wrap up modification of VimClient instance internal settings. 
        /// </summary>
        /// <remarks>
        /// The class's instance created to save parameters VimClient instance dependent on the scope where instance created
        /// and restore them up when leave then. 
        /// It protects from the case when external code has changed API and revert back s not original client's configuration.
        /// </remarks>
        private class VimSystemCustomTimeout : IDisposable
        {
            #region Data members

            /// <summary>
            /// Define zero value as not applicable, to prevent use 0 value in instance
            /// </summary>
            private const int TIMEOUT_IGNORED = 0;
            /// <summary>
            /// Client timeout read at construction. It stays 0 when the client was null, and
            /// Dispose treats 0 as "nothing to restore".
            /// </summary>
            private int _originTimeoutMs;

            /// <summary>
            /// Set only when the constructor gets a non-null client, and cleared by Dispose, so the
            /// instance restores the timeout at most once.
            /// </summary>
            private global::VMware.Vim.VimClient _client;
            #endregion // #region Data members

            /// <summary>
            /// Update API client settings.
            /// </summary>
            /// <param name="client">API client instance</param>
            /// <param name="timeoutMs">New communication timeout</param>
            public static void SetVimSystemCustomTimeout(VimClient client, int timeoutMs)
            {
                // The log shows seconds: for example 300000 ms is logged as '300' sec.
                Log!.Info($"Updating vCenter session settings: [service_timeout:" +
                    $"'{TimeSpan.FromMilliseconds(timeoutMs).TotalSeconds}' sec]");
                // The static form only overwrites the timeout and keeps no copy of the old value.
                // Restoring on scope exit needs the instance form, which saves the value in its
                // constructor and writes it back in Dispose.
                client.ServiceTimeout = timeoutMs;
            }
            /// <summary>
            /// Construct instance. Update API client settings.
            /// </summary>
            /// <param name="client">API client instance</param>
            /// <param name="timeoutMs">New communication timeout</param>
            public VimSystemCustomTimeout(VimClient client, int timeoutMs)
            {
                // A null client leaves every field at its default, so Dispose later returns at
                // once and changes nothing.
                if (client == null)
                    return;
                
                _client = client;

                // save origin values
                _originTimeoutMs = _client.ServiceTimeout;

                Log!.Info($"vCenter session settings: [service_timeout:" +
                    $"'{TimeSpan.FromMilliseconds(_originTimeoutMs).TotalSeconds}' sec]");

                // Update timeout values
                SetVimSystemCustomTimeout(_client, timeoutMs);

                Log!.Info($"vCenter session settings: [service_timeout:" +
                    $"'{TimeSpan.FromMilliseconds(_client.ServiceTimeout).TotalSeconds} sec']");
            }

            /// <summary>
            /// Rollback original configuration and destroy instance.
            /// </summary>
            public void Dispose()
            {
                if (_client == null)
                    return;
                // An original timeout of 0 is not written back, so in that case the client keeps
                // the custom timeout after disposal.
                if (_originTimeoutMs == TIMEOUT_IGNORED)
                    return;

                Log!.Info($"Rollback vCenter session settings: [service_timeout:'" +
                          $"{TimeSpan.FromMilliseconds(_originTimeoutMs).TotalSeconds}' sec]");

                _client.ServiceTimeout = _originTimeoutMs;

                // Clearing the client makes any later Dispose call return early.
                _client = null;
            }
        }

        #endregion // #region Nested classes

        #region Data members

        /// <summary>
        /// service to validate logon user credentials
        /// </summary>
        private IAuthorizationService _authService;
        /// <summary>
        /// Runs the background rescan and create operations and returns the task objects that are
        /// mapped to TaskModel.
        /// </summary>
        private ITaskService _taskService;

        /// <summary>
        /// Web-side service provider, passed in by the caller; the constructor reads the model
        /// mapper from it.
        /// </summary>
        private IServiceProvider _serviceProvider;

        /// <summary>
        /// Fetched with an "as" cast, so it is null if the provider's IModelsMapper is not a
        /// ComponentsModelMapper. Every task-returning method relies on it.
        /// </summary>
        private ComponentsModelMapper _coreMapper;
        /// <summary>
        /// Reads the plugin's stored vCenter configuration.
        /// </summary>
        private VCenterConfigurationProvider _configProvider;

        /// <summary>
        /// Adapter component supplied at construction; the Mapper property reads from it.
        /// </summary>
        private readonly VCenterManagementComponent _vCenter;

        /// <summary>
        /// Reads _vCenter.ModelsMapper on every access instead of caching it.
        /// </summary>
        private IModelsMapper Mapper { get => _vCenter.ModelsMapper; }
        #endregion // #region Data members

        #region .ctor
        /// <summary>
        /// Resolves the authorization and task services from the platform, then initializes the
        /// authorization service with the web provider, so both providers must be ready when this
        /// constructor runs.
        /// </summary>
        public DatastoreService(
            LanroLia.Common.IPlatform platform,
            VCenterManagementComponent adapterInstance,
            IServiceProvider webServices) : base(platform)
        {
            _authService = Platform.Services.GetService<IAuthorizationService>();
            _taskService = Platform.Services.GetService<ITaskService>();

            _serviceProvider = webServices;

            _coreMapper = _serviceProvider.GetService(typeof(IModelsMapper)) as ComponentsModelMapper;

            _authService.Initialize(webServices);

            _configProvider = new VCenterConfigurationProvider(platform);

            _vCenter = adapterInstance;
        }
        #endregion // #region .ctor

        #region IDatastoreService implementation

        /// <summary>
        /// Returns null both when no datastore matches and when the lookup throws; errors are
        /// logged, not passed on to the caller.
        /// </summary>
        public vDataModels.Datastore? FindDatastoreByVirtualDevice(DtoPluginApiSessionInfo session, vDataModels.VirtualDeviceModel deviceInfo)
        {
            Log?.Info("+++ Lookup datastore");

            VCenterApiSession? vims = null;
            try
            {
                // A null session gives the key (null, null); the session service decides what that
                // means.
                vims = VCenterSessionService.Instance.GetSession(
                    (session?.SessionId, session?.GatewayUrl));

                // Matches by device serial and target IQN. The serial is then stored on the model
                // as MiverelDevice.
                var dstore = new DatastoreUtils(vims).LookupDatastoreByDevice(
                    deviceInfo.DeviceSerial,
                    deviceInfo.TargetIqn);
                if (dstore != null)
                    return ToDatastoreModel(dstore, deviceInfo.DeviceSerial);
            }
            catch (Exception e)
            {
                Log?.Error(
                    $"Failed to lookup datastore based on virtual device " +
                    $"[SerialId:'{deviceInfo?.DeviceSerial ?? "undefined"}', Target:'{deviceInfo?.TargetIqn}']. " +
                    $"Error ('{e.Message}')");
            }
            finally
            {
                // Runs on the success, not-found and error paths alike, so the session is released
                // on every path.
                vims?.Disconnect();
            }

            return null;
        }
        /// <summary>
        /// Queues the rescan as a task and returns its model at once; the rescan result appears
        /// only in the task's completion response.
        /// </summary>
        public TaskModel RescanDatacenter(DtoPluginApiSessionInfo session, vDataModels.DatastoreRescanConfig rescanConfig)
        {
            Log?.Info("+++ Rescan datacenter");

            var task = _taskService.ExecuteTask(
                (executionContext) =>
                {
                    Task.Delay(500).Wait();

                    // Reports the rescan's progress through the task's execution context.
                    var monitor = new CommandProgressMonitor("Rescan datacenter", executionContext);

                    var vCenterConfiguration = _configProvider.GetConfiguration();

                    VCenterApiSession? vims = null;
                    try
                    {
                        // The binder applies the 300-second rescan timeout to the session's
                        // client, because a rescan can take longer than the default timeout.
                        vims = VCenterSessionService.Instance.GetSession(
                            (session?.SessionId, session?.GatewayUrl),
                            true,
                            new VCenterUtils.VimClientImplBinder(impl => VimSystemCustomTimeout.SetVimSystemCustomTimeout(impl,
                                VimProperties.DatastoreRescan.ServiceTimeoutMs))
                        );

                        // Rescan
                        new DatastoreUtils(vims).RescanDatastores(rescanConfig, monitor);

                        // Write log
                        ApplianceUtils.WriteApplianceEvent(
                            msg: "Successfully rescanned vCenter datastore",
                            enType: EntityType.vCenterPlugin,
                            enName: "vCenter Plugin",
                            askApplianceAttempt: 3,
                            waitForMs: 1000
                        );

                    }
                    catch (Exception e)
                    {
                        // On failure an appliance event is also recorded, and the exception
                        // message is placed in the Failed result rather than thrown from the task.
                        ApplianceUtils.WriteApplianceEvent(
                            msg: "Failed to rescan vCenter datastore",
                            enType: EntityType.vCenterPlugin,
                            enName: "vCenter Plugin",
                            askApplianceAttempt: 3,
                            waitForMs: 1000
                        );

                        Log.Error("Datastore rescan failed. Error ('" + e.Message + "')");
                        return CommandResponse.CreateCompleteResponse(DtoOperationResult.Failed("Datastore rescan failed. Error ('" + e.Message + "')"));
                    }
                    finally
                    {
                        vims?.Disconnect();
                    }

                    return CommandResponse.CreateCompleteResponse(DtoOperationResult.Complete("success"));
                },
                "RescanDatastore", "Rescan Datastore", true);

            // Maps the task's DTO at the moment of return, which may be before the rescan has
            // finished.
            return _coreMapper.Map<TaskModel>(task.GetDto());
        }

        /// <summary>
        /// NFS creation uses the session's default timeout, since no binder is passed here.
        /// </summary>
        public TaskModel CreateDatastore(DtoPluginApiSessionInfo session, vDataModels.NfsDatastoreCreateConfig dsConfig)
        {
            var task = _taskService.ExecuteTask(
                (executionContext) =>
                {
                    Task.Delay(500).Wait();

                    var monitor = new CommandProgressMonitor("Create NFS datastore", executionContext);
                    vDataModels.Datastore? dstoreModel = null;

                    VCenterApiSession? vims = null;
                    try
                    {
                        vims = VCenterSessionService.Instance.GetSession(
                            (session?.SessionId, session?.GatewayUrl)
                        );

                        // Any access mode other than ReadWrite is sent as "readOnly".
                        var dstore = new DatastoreUtils(vims).CreateNFSDatastore(
                            dsConfig.VolumeName,
                            dsConfig.LocalPath,
                            dsConfig.AccessMode == vDataModels.ENfsDatastoreAccessMode.ReadWrite
                                ? "readWrite"
                                : "readOnly",
                            dsConfig.ShareInfo,
                            monitor);
                        // A null result becomes the Failed message "NFS datastore creation failed:
                        // Failed to create datastore for any host".
                        if (dstore == null)
                            throw new Exception("Failed to create datastore for any host");

                        // NFS datastores have no device serial, so MiverelDevice stays null.
                        dstoreModel = ToDatastoreModel(dstore, null);
                    }
                    catch (Exception e)
                    {
                        // This path returns the failure without writing a log entry.
                        return CommandResponse.CreateCompleteResponse(DtoOperationResult.Failed("NFS datastore creation failed: " + e.Message));
                    }
                    finally
                    {
                        vims?.Disconnect();
                    }

                    // Reached only when no exception was thrown, so dstoreModel is set here.
                    return CommandResponse.CreateCompleteResponse(DtoOperationResult.Complete(dstoreModel));
                },
                "CreateDatastore", "Create NFS datastore", false);

            return _coreMapper.Map<TaskModel>(task.GetDto());
        }

        /// <summary>
        /// The VMFS overload uses a 300-second timeout through the binder and records the first
        /// device's serial on the result.
        /// </summary>
        public TaskModel CreateDatastore(DtoPluginApiSessionInfo session, vDataModels.VmfsDatastoreCreateConfig dsConfig)
        {
            Log?.Info("+++ Create datastore");

            var task = _taskService.ExecuteTask(
                (executionContext) =>
                {
                    Log?.Info("Started the datastore creation task");

                    Task.Delay(500).Wait();

                    var monitor = new CommandProgressMonitor("Create VMFS datastore", executionContext);

                    vDataModels.Datastore? model = null;

                    VCenterApiSession? vims = null;
                    try
                    {
                        vims = VCenterSessionService.Instance.GetSession(
                            (session?.SessionId, session?.GatewayUrl), true,
                            new VCenterUtils.VimClientImplBinder(impl => VimSystemCustomTimeout.SetVimSystemCustomTimeout(impl,
                                VimProperties.DatastoreVmfsCreate.ServiceTimeoutMs))
                        );

                        // The devices, VMFS version, MPIO flag and unique-name option are passed
                        // through unchanged, together with the progress monitor.
                        var dstore = new DatastoreUtils(vims).CreateVMFSDatastore(
                            dsConfig.VolumeName,
                            dsConfig.Devices,
                            dsConfig.Version,
                            dsConfig.IsMPIO,
                            dsConfig.GenerateUniqueName,
                            monitor);

                        // A null datastore is reported as a Failed result with the message "No
                        // available ESXi hosts".
                        if (dstore == null)
                            throw new Exception("No available ESXi hosts");

                        Log?.Info("Prepare datastore result");
                        // The serial is null when Devices is null or empty.
                        model = ToDatastoreModel(dstore,
                            dsConfig.Devices?.FirstOrDefault()?.DeviceSerial);

                        // Each mounted host is logged as name=path, falling back to the
                        // inaccessible reason and then to "undefined"; a missing HostsMount logs
                        // an empty list.
                        Log!.Info($"Datastore result [id:'{model!.Id ?? "undefined"}', name:'{model.Name ?? "undefined"}', " +
                             $"vCenter: '{model.VCenterName ?? "undefined"}', sw_device:'{model.MiverelDevice ?? "undefined"}', " +
                            $"esxi_hosts: '{string.Join(",", model.HostsMount?.Select(t => $"{t.HostName}=" + $"{t.Path ?? t.InaccessibleReason ?? "undefined"}")?.ToImmutableList() ?? Enumerable.Empty<string>())}'");
                    }
                    catch (VCenterPluginException e)
                    {
                        // Both catch blocks give the same Failed response, using an empty message
                        // if the exception's message is null.
                        Log?.Error("Datastore creation task failed. Error ('" + e.Message + "')");
                        return CommandResponse.CreateCompleteResponse(DtoOperationResult.Failed(e.Message ?? ""));
                    }
                    catch (Exception e)
                    {
                        Log?.Error("Datastore creation task failed. Error ('" + e.Message + "')");
                        return CommandResponse.CreateCompleteResponse(DtoOperationResult.Failed(e.Message ?? ""));
                    }
                    finally
                    {
                        vims?.Disconnect();
                    }

                    Log?.Info("+++ Completed datastore creation task");

                    // Reached only on success, so model holds the converted datastore.
                    return CommandResponse.CreateCompleteResponse(DtoOperationResult.Complete(model));

                },
                "CreateDatastore", "Create VMFS datastore", false);

            return _coreMapper.Map<TaskModel>(task.GetDto());

        }

        /// <summary>
        /// Always returns a model with MiverelDevice set. A null ds yields a model with only that
        /// field, and a conversion error leaves whatever fields were set before the throw.
        /// </summary>
        protected vDataModels.Datastore ToDatastoreModel(global::VMware.Vim.Datastore ds, string? miverelSerial)
        {
            var dataStore = new vDataModels.Datastore
            {
                MiverelDevice = miverelSerial
            };
            if (ds != null)
            {
                try
                {
                    // MoRef.Value is the managed object identifier, which becomes the model Id.
                    dataStore.Id = ds.MoRef.Value;
                    dataStore.VCenterName = ds.Name;
                    // Only hosts whose Mounted value is true are kept, so a null Mounted is left
                    // out. Each kept host costs one GetView call to resolve its name, and the name
                    // falls back to "unknown" when the view is not a HostSystem or the client is
                    // null.
                    dataStore.HostsMount = ds.Host?
                        .Where(hs => hs.MountInfo.Mounted == true)
                        .Select((DatastoreHostMount dsh) => new vDataModels.HostMountInfo()
                        {
                            Mounted = dsh.MountInfo.Mounted,
                            Path = dsh.MountInfo.Path,
                            Accessible = dsh.MountInfo.Accessible,
                            AccessMode = dsh.MountInfo.AccessMode,
                            InaccessibleReason = dsh.MountInfo.InaccessibleReason,
                            HostId = dsh.Key.Value,
                            HostName = (ds?.Client?.GetView(dsh.Key, null) as HostSystem)?.Name ?? "unknown",
                        })
                        .ToList();
                }
                catch (Exception e)
                {
                    // Errors are logged and swallowed, so callers still get a partly filled model.
                    Log!.Error($"Failed to convert information about hosts of vCenter datastore '{ds.Name}'. Error ('{e.Message}')");
                }
            }

            return dataStore;
        }

        #endregion // #region IDatastoreService implementation
    }
}
