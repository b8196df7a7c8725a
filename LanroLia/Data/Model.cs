/*
 * Declares the REST models with their JSON member names, the error and task shapes, and a mapper
 * that turns DTOs into models. ComponentsModelMapper keeps a list of AutoMapper instances, newest
 * first, and Map tries each in turn until one succeeds, so mappers bound later take precedence
 * over earlier ones.
 */
using System.Runtime.Serialization;
using AutoMapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace LanroLia.Common.Data.Model
{
    /// <summary>An object that is identified by its Id.</summary>
    public interface IObjectIdentity
    {
        string Id { get; set; }
    }

    /// <summary>Base of the REST models.</summary>
    [DataContract]
    public class ModelObject : IObjectIdentity
    {
        /// <summary>
        /// With EmitDefaultValue false the member is left out of the output when it is null.
        /// </summary>
        [DataMember(Name = "id", EmitDefaultValue = false)]
        public virtual string Id { get; set; }

        [DataMember(Name = "name", EmitDefaultValue = false)]
        public virtual string Name { get; set; }

        [DataMember(Name = "description", EmitDefaultValue = false)]
        public virtual string Description { get; set; }
    }
}

namespace LanroLia.Common.Data.Model.Platform
{
    /// <summary>The error answered by the REST providers.</summary>
    [DataContract]
    public class ErrorModel
    {
        /// <summary>
        /// Values count up from OK = 0 in declaration order (INVALID_PARAMETER is 2), so inserting
        /// a member shifts every later number; in JSON, ErrorCode is written as the member's name.
        /// </summary>
        public enum ErrorCodeEnum
        {
            OK = 0,
            BAD_REQUEST,
            INVALID_PARAMETER,
            NOT_AUTHORIZED,
            UnAuthorized,
            AuthenticationFailed,
            InvalidCredentials,
            NotLicensed,
            OBJECT_NOT_FOUND,
            NotFound,
            NoAppliance,
            NoPlugin,
            OBJECT_ALREADY_EXIST,
            PluginAlreadyRegistered,
            OperationNotSupported,
            VCenter_InstallationNotSupported,
            VCenter_InvalidArgument,
            VCenter_AccessDenied,
            INTERNAL_SERVER_ERROR,
            API_CALL_FAILED,
            OperationFailed,
            CannotBindAppliance,
            VCenterPluginFailed,
            HttpErrorHandlerNotAvailible,
            SERVER_NOT_AVAILABLE,
            ServiceNotAvailable,
            Busy,
            ConnectionFailed,
            RestConnectionException,
            RestHostUnreachableException,
            VCenter_FailedNetworkOperation,
        }

        [DataMember(Name = "errorCode")]
        [JsonConverter(typeof(StringEnumConverter))]
        public ErrorCodeEnum ErrorCode { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }
    }

    /// <summary>The result of a finished task.</summary>
    [DataContract]
    public class TaskResultModel
    {
        [DataMember(Name = "status")]
        public string Status { get; set; }

        [DataMember(Name = "message", EmitDefaultValue = false)]
        public string Message { get; set; }

        [DataMember(Name = "result", EmitDefaultValue = false)]
        public object Result { get; set; }
    }

    /// <summary>A background task as the REST providers show it.</summary>
    [DataContract]
    public class TaskModel : ModelObject
    {
        [DataMember(Name = "state")]
        public string State { get; set; }

        /// <summary>
        /// No EmitDefaultValue here, so progress, cancellable and startTime are always written,
        /// even as 0, false or DateTime.MinValue.
        /// </summary>
        [DataMember(Name = "progress")]
        public int Progress { get; set; }

        [DataMember(Name = "operation", EmitDefaultValue = false)]
        public string Operation { get; set; }

        [DataMember(Name = "cancellable")]
        public bool Cancellable { get; set; }

        [DataMember(Name = "timeRemained", EmitDefaultValue = false)]
        public string TimeRemained { get; set; }

        [DataMember(Name = "startTime")]
        public DateTime StartTime { get; set; }

        /// <summary>
        /// Nullable, so an unfinished task can leave endTime out.
        /// </summary>
        [DataMember(Name = "endTime", EmitDefaultValue = false)]
        public DateTime? EndTime { get; set; }

        [DataMember(Name = "result", EmitDefaultValue = false)]
        public TaskResultModel Result { get; set; }
    }
}

namespace LanroLia.Common.Data.Model.Mapper
{
    /// <summary>Maps the platform's DTOs to REST models.</summary>
    public interface IModelsMapper
    {
        TDestination Map<TDestination>(object source);
    }

    /// <summary>The models mapper of a REST provider: the platform's maps plus the provider's AutoMapper profiles.</summary>
    public class ComponentsModelMapper : IModelsMapper
    {
        private readonly List<IMapper> _mappers = new();

        public ComponentsModelMapper BindAllModelMappers()
        {
            // Adds one mapper built from PlatformModelsProfile; mappers bound after it are tried
            // before it.
            return BindAutoMappers(new MapperConfiguration(cfg => cfg.AddProfile<Platform.PlatformModelsProfile>()));
        }

        public ComponentsModelMapper BindAutoMappers(MapperConfiguration configuration)
        {
            // Inserting at the front makes the most recently bound mapper the first one tried.
            _mappers.Insert(0, configuration.CreateMapper());
            return this;
        }

        public TDestination Map<TDestination>(object source)
        {
            // A null source gives default: null for reference types, 0 for int.
            if (source == null)
                return default;
            Exception last = null;
            foreach (var mapper in _mappers)
            {
                try
                {
                    return mapper.Map<TDestination>(source);
                }
                catch (AutoMapperMappingException e)
                {
                    // Only mapping exceptions move on to the next mapper; any other exception
                    // leaves Map at once.
                    last = e;
                }
            }
            // Throws the error of the last mapper tried, which is the earliest bound; with no
            // mappers it throws InvalidOperationException.
            throw last ?? new InvalidOperationException($"No map for '{source.GetType().Name}'");
        }
    }
}
