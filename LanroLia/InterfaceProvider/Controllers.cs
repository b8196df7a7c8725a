/*
 * Controller bases and component adapters for a REST provider. RestController holds the platform,
 * the service root and a logger, and turns results into 200, 404 or other status codes with an
 * ErrorModel body. ModelController adds a data service repository and resolves its one service
 * type from it each time Service is read. The adapters hand the platform, and for plugins also a
 * name and a models mapper, to the provider's services, and RegisterComponent adds a type as a
 * singleton.
 */
using LanroLia.Common.Data.Model.Platform;
using LanroLia.Common.InterfaceProvider.Rest.DataServices;
using LanroLia.Common.InterfaceProvider.Rest.Models;
using Microsoft.AspNetCore.Mvc;

namespace LanroLia.Common.InterfaceProvider.Rest.Controllers
{
    /// <summary>Base of the REST providers' controllers.</summary>
    public abstract class RestController : ControllerBase
    {
        protected NLog.ILogger _logger;

        protected RestController(IPlatform platform, ModelServiceRoot root)
        {
            Platform = platform;
            Root = root;
            // GetType() is the concrete controller, so each derived controller logs under its own
            // name.
            _logger = global::LanroLia.Common.Log.PlatformLogManager.GetDefaultLogger(GetType().Name);
        }

        protected IPlatform Platform { get; }

        protected ModelServiceRoot Root { get; }

        /// <summary>200 with the value, or 404 with an error model when there is none.</summary>
        protected IActionResult OkOrNotFound(object value, string id = null)
        {
            if (value != null)
                return Ok(value);

            // Example: OkOrNotFound(null, "7") answers 404 with the message "Object '7' not
            // found".
            return ErrorCode(404, new ErrorModel
            {
                ErrorCode = ErrorModel.ErrorCodeEnum.OBJECT_NOT_FOUND,
                Message = id == null ? "Object not found" : $"Object '{id}' not found"
            });
        }

        protected IActionResult ErrorCode(int statusCode, ErrorModel error) => StatusCode(statusCode, error);

        protected IActionResult ErrorCode(int statusCode, string message) =>
            ErrorCode(statusCode, new ErrorModel
            {
                ErrorCode = statusCode < 500 ? ErrorModel.ErrorCodeEnum.BAD_REQUEST : ErrorModel.ErrorCodeEnum.INTERNAL_SERVER_ERROR,
                Message = message
            });
    }

    /// <summary>A controller answered by one data service.</summary>
    public abstract class ModelController<TModelService> : RestController where TModelService : IDataService
    {
        protected ModelController(IPlatform platform, IDataServiceRepository repository, ModelServiceRoot root)
            : base(platform, root)
        {
            Repository = repository;
        }

        protected IDataServiceRepository Repository { get; }

        /// <summary>
        /// The service is looked up on every access and not cached. With DataServiceRepository the
        /// result is null when the type was never registered.
        /// </summary>
        protected TModelService Service => Repository.GetService<TModelService>();
    }
}

namespace LanroLia.Common.InterfaceProvider.Rest.Components
{
    using LanroLia.Common.Data.Model.Mapper;
    using Microsoft.Extensions.DependencyInjection;

    /// <summary>Gives the platform to the provider's data services.</summary>
    public class PlatformComponentAdapter
    {
        public PlatformComponentAdapter(IPlatform platform)
        {
            Platform = platform;
        }

        public IPlatform Platform { get; }
    }

    /// <summary>A named plugin component of a provider with its models mapper.</summary>
    public class PlatformPluginComponentAdapter : PlatformComponentAdapter
    {
        public PlatformPluginComponentAdapter(string name, IPlatform platform, IModelsMapper mapper) : base(platform)
        {
            Name = name;
            ModelsMapper = mapper;
        }

        public string Name { get; }

        public IModelsMapper ModelsMapper { get; }
    }

    public static class ComponentExtensions
    {
        public static IServiceCollection RegisterComponent<T>(this IServiceCollection services) where T : class =>
            services.AddSingleton<T>();
    }
}
