/*
 * Data services behind a REST provider's controllers, which the repository resolves from the
 * dependency-injection container. DataServiceBase gives each service the platform and a logger
 * named after its concrete type. LogDataService zips existing log files into a time-stamped
 * archive under the web root's logBundles folder and returns the URL the archive is served at.
 * PlatformTaskService reads and cancels platform tasks and maps their DTO snapshots to TaskModel.
 * PlatformModelsProfile declares the AutoMapper maps from the task DTOs to the REST models.
 */
using System.IO.Compression;
using LanroLia.Common.Data.Model.Mapper;
using LanroLia.Common.Data.Model.Platform;
using LanroLia.Common.InterfaceProvider.Rest.Configuration;
using LanroLia.Common.Task;
using Microsoft.Extensions.DependencyInjection;

namespace LanroLia.Common.InterfaceProvider.Rest.DataServices
{
    /// <summary>A service that answers a REST provider's controllers.</summary>
    public interface IDataService
    {
    }

    /// <summary>Gives the data services registered for a REST provider.</summary>
    public interface IDataServiceRepository
    {
        T GetService<T>() where T : IDataService;
    }

    internal sealed class DataServiceRepository : IDataServiceRepository
    {
        private readonly IServiceProvider _services;

        public DataServiceRepository(IServiceProvider services)
        {
            _services = services;
        }

        /// <summary>
        /// This is a plain cast of IServiceProvider.GetService, so an unregistered type gives null.
        /// </summary>
        public T GetService<T>() where T : IDataService => (T)_services.GetService(typeof(T));
    }

    public abstract class DataServiceBase : IDataService
    {
        protected DataServiceBase(IPlatform platform)
        {
            Platform = platform;
            Log = global::LanroLia.Common.Log.PlatformLogManager.GetDefaultLogger(GetType().Name);
        }

        protected IPlatform Platform { get; }

        protected NLog.ILogger Log { get; }
    }

    /// <summary>A data service whose objects are of type <typeparamref name="T"/>.</summary>
    public abstract class DistributedDataService<T> : DataServiceBase
    {
        protected DistributedDataService(IPlatform platform) : base(platform)
        {
        }
    }

    public static class DataServiceExtensions
    {
        /// <summary>Registers a data service; one instance serves all requests of the provider.</summary>
        public static IServiceCollection RegisterDataService<TService, TImplementation>(this IServiceCollection services)
            where TService : class, IDataService
            where TImplementation : class, TService
        {
            // With a singleton lifetime, any state a service holds is shared by every request.
            return services.AddSingleton<TService, TImplementation>();
        }
    }

    /// <summary>Collects log files into a bundle that the provider's web root serves.</summary>
    public interface ILogDataService : IDataService
    {
        string CollectAndSaveLogs(string webRootFolder, List<string> logFiles, string endpoint, string applianceAddress);
    }

    public class LogDataService : DataServiceBase, ILogDataService
    {
        public const string BundleFolder = "logBundles";
        private readonly InterfaceProviderRestSettings _settings;

        public LogDataService(IPlatform platform, InterfaceProviderRestSettings settings) : base(platform)
        {
            _settings = settings;
        }

        public string CollectAndSaveLogs(string webRootFolder, List<string> logFiles, string endpoint, string applianceAddress)
        {
            // GetFullPath resolves a relative web root against the process's current directory.
            // CreateDirectory does nothing when the folder already exists.
            var folder = Path.Combine(Path.GetFullPath(webRootFolder), BundleFolder);
            Directory.CreateDirectory(folder);
            // Example: a null address gives a name of the form
            // logs-appliance-yyyyMMdd-HHmmss-fff.zip, filled in with the current UTC time to the
            // millisecond.
            var name = $"logs-{applianceAddress ?? "appliance"}-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}.zip";
            using (var zip = ZipFile.Open(Path.Combine(folder, name), ZipArchiveMode.Create))
            {
                // A null list gives an empty archive. Missing files are logged and skipped, so
                // they do not stop the bundle.
                foreach (var file in logFiles ?? new List<string>())
                {
                    if (!File.Exists(file))
                    {
                        Log.Warn($"Log file '{file}' not found");
                        continue;
                    }
                    // Sharing ReadWrite and Delete lets the copy open log files that a logger
                    // still holds open for writing.
                    using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    // Entries are named by file name only, so two files with the same name in
                    // different folders give two entries with that name.
                    using var target = zip.CreateEntry(Path.GetFileName(file)).Open();
                    source.CopyTo(target);
                }
            }
            Log.Info($"Log bundle '{name}' saved to '{folder}'");
            var baseUrl = string.IsNullOrEmpty(endpoint) ? $"http://localhost:{_settings?.API_port}" : endpoint;
            return $"{baseUrl.TrimEnd('/')}/{BundleFolder}/{name}";
        }
    }

    /// <summary>Answers the tasks routes from the platform's task service.</summary>
    public interface IPlatformTaskService : IDataService
    {
        TaskModel GetTask(string taskId);
        TaskModel CancelTask(string taskId);
    }

    public class PlatformTaskService : DataServiceBase, IPlatformTaskService
    {
        private readonly ITaskService _tasks;
        private readonly IModelsMapper _mapper = new ComponentsModelMapper().BindAllModelMappers();

        public PlatformTaskService(IPlatform platform) : base(platform)
        {
            // The task service is resolved once, here. If the platform has none, both methods pass
            // null to the mapper.
            _tasks = platform.Services.GetService<ITaskService>();
        }

        public TaskModel GetTask(string taskId) => _mapper.Map<TaskModel>(_tasks?.GetTask(taskId)?.GetDto());

        public TaskModel CancelTask(string taskId)
        {
            var task = _tasks?.GetTask(taskId);
            // Cancel returns false for non-cancellable or finished tasks. The current state is
            // returned either way, so a cancel just requested still shows as running until the
            // work stops.
            if (task?.Cancel() == true)
                Log.Info($"Task '{taskId}' cancel requested");
            return _mapper.Map<TaskModel>(task?.GetDto());
        }
    }
}

namespace LanroLia.Common.Data.Model.Platform
{
    using AutoMapper;
    using LanroLia.Common.DTO;

    /// <summary>The platform's own model maps.</summary>
    public sealed class PlatformModelsProfile : Profile
    {
        public PlatformModelsProfile()
        {
            CreateMap<DtoOperationResult, TaskResultModel>();
            CreateMap<DtoTask, TaskModel>();
        }
    }
}
