/*
 * Creates a platform plugin component adapter under a fixed component name. During construction it
 * gets the task service and the plugins service from the platform's services, then uses the
 * plugins service to look up the component UID registered for the vCenter interface provider.
 */
using LanroLia.Common;
using LanroLia.Common.ComponentModel;
using LanroLia.Common.Data.Model.Platform;
using LanroLia.Common.Data.Model.Mapper;
using LanroLia.Common.InterfaceProvider.Rest.Components;
using LanroLia.Common.Services;
using LanroLia.Common.DTO;
using LanroLia.Common.Task;

using MiveRel.vCenterPlugin.Common.Exceptions;


namespace LanroLia.Platform.InterfaceProvider.vCenter.Components
{
    public sealed class VCenterManagementComponent : PlatformPluginComponentAdapter
    {
        ComponentUid _pluginUid;
        ITaskService _taskService;
        IPluginsService _pluginService;

        public VCenterManagementComponent(IPlatform platform, IModelsMapper mapper = null) : base("MiveRel.vCenterManagementPlugin", platform, mapper)
        {
            _taskService = Platform?.Services.GetService<ITaskService>();
            _pluginService = Platform?.Services.GetService<IPluginsService>();

            // Stays null when the platform or the plugins service is missing, because each step of
            // the lookup is null-conditional.
            _pluginUid = _pluginService?.LookupPlugin(VCenterInterfaceProvider.ProviderUid);
        }

    }
}
