/*
 * Registers TaskService as the platform's ITaskService through a partial method of the platform
 * host.
 */
using LanroLia.Common.Configuration;
using LanroLia.Common.Task;

namespace LanroLia.Core
{
    public sealed partial class PlatformHost
    {
        static partial void RegisterPlatformServices(IPlatformConfiguration cfg) =>
            cfg.RegisterService<ITaskService>(c => new TaskService());
    }
}
