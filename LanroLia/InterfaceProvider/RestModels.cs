/*
 * REST-side models and mappings: the service root that providers extend, the appliance state it
 * may carry, a conversion of the platform's appliance state to text, and the table that turns
 * platform error codes into HTTP status codes.
 */
using System.Runtime.Serialization;
using LanroLia.Common.Data.Model;
using LanroLia.Common.Data.Model.Platform;
using LanroLia.Common.InterfaceProvider.Rest.Models;

namespace LanroLia.Common.InterfaceProvider.Rest.Models
{
    /// <summary>The state of the appliance as the service root shows it.</summary>
    [DataContract]
    public class ApplianceModel
    {
        /// <summary>
        /// DataMember names set the JSON property names, because the provider's Newtonsoft setup
        /// uses DefaultContractResolver, which honours DataContract attributes.
        /// </summary>
        [DataMember(Name = "applianceState")]
        public string ApplianceState { get; set; }
    }

    /// <summary>Base of a REST provider's service root.</summary>
    [DataContract]
    public class ModelServiceRoot : ModelObject
    {
        [DataMember(Name = "protocolVersion")]
        public string ProtocolVersion { get; set; }

        /// <summary>
        /// EmitDefaultValue false leaves the appliance property out of the JSON when it is null.
        /// </summary>
        [DataMember(Name = "appliance", EmitDefaultValue = false)]
        public ApplianceModel Appliance { get; set; }
    }
}

namespace LanroLia.Common.InterfaceProvider.Rest.Mappers
{
    public static class ApplianceStateMapper
    {
        /// <summary>
        /// This gives the enum member's name, or its number for an undefined value, so renaming a
        /// member changes the JSON text.
        /// </summary>
        public static string FromState(global::LanroLia.Common.Appliance.PlatformApplianceState state) => state.ToString();
    }
}

namespace LanroLia.Common.InterfaceProvider.Rest
{
    /// <summary>Maps the platform's error codes to HTTP status codes.</summary>
    public static class ErrorCodeMapper
    {
        /// <summary>
        /// Several codes share each status, and any code not listed maps to 500.
        /// </summary>
        public static int ToHttpStatusCode(ErrorModel.ErrorCodeEnum code)
        {
            switch (code)
            {
                // OK maps to 200, so passing a success code gives a success status.
                case ErrorModel.ErrorCodeEnum.OK:
                    return 200;
                case ErrorModel.ErrorCodeEnum.BAD_REQUEST:
                case ErrorModel.ErrorCodeEnum.INVALID_PARAMETER:
                case ErrorModel.ErrorCodeEnum.VCenter_InvalidArgument:
                    return 400;
                case ErrorModel.ErrorCodeEnum.NOT_AUTHORIZED:
                case ErrorModel.ErrorCodeEnum.UnAuthorized:
                case ErrorModel.ErrorCodeEnum.AuthenticationFailed:
                case ErrorModel.ErrorCodeEnum.InvalidCredentials:
                    return 401;
                case ErrorModel.ErrorCodeEnum.NotLicensed:
                case ErrorModel.ErrorCodeEnum.VCenter_AccessDenied:
                    return 403;
                case ErrorModel.ErrorCodeEnum.OBJECT_NOT_FOUND:
                case ErrorModel.ErrorCodeEnum.NotFound:
                case ErrorModel.ErrorCodeEnum.NoAppliance:
                case ErrorModel.ErrorCodeEnum.NoPlugin:
                    return 404;
                case ErrorModel.ErrorCodeEnum.OBJECT_ALREADY_EXIST:
                case ErrorModel.ErrorCodeEnum.PluginAlreadyRegistered:
                    return 409;
                // Unsupported operations map to 501 rather than 400.
                case ErrorModel.ErrorCodeEnum.OperationNotSupported:
                case ErrorModel.ErrorCodeEnum.VCenter_InstallationNotSupported:
                    return 501;
                // Availability and connection failures map to 503, which keeps them apart from the
                // 500 default.
                case ErrorModel.ErrorCodeEnum.SERVER_NOT_AVAILABLE:
                case ErrorModel.ErrorCodeEnum.ServiceNotAvailable:
                case ErrorModel.ErrorCodeEnum.Busy:
                case ErrorModel.ErrorCodeEnum.ConnectionFailed:
                case ErrorModel.ErrorCodeEnum.RestConnectionException:
                case ErrorModel.ErrorCodeEnum.RestHostUnreachableException:
                case ErrorModel.ErrorCodeEnum.VCenter_FailedNetworkOperation:
                    return 503;
                default:
                    return 500;
            }
        }
    }
}
