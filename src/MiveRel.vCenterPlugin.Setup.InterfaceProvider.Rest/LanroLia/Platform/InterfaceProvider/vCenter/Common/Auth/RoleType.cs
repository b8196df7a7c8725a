using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace LanroLia.Platform.InterfaceProvider.vCenter.Common.Auth;

[JsonConverter(typeof(StringEnumConverter))]
internal enum RoleType
{
    /// <summary>
    /// User has full administrator privileges
    /// </summary>
    [EnumMember(Value = "globalAdmin")]
    GlobalAdministrator = 0,

    /// <summary>
    /// User has no particular role
    /// </summary>
    [EnumMember(Value = "consoleUser")]
    ConsoleUser,

    /// <summary>
    /// Role for accessing the service from Veeam backup system
    /// </summary>
    [EnumMember(Value = "veeamService")]
    VeeamService,
}
