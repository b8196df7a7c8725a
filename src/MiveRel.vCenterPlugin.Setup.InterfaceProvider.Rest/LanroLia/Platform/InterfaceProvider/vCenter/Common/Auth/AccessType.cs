using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace LanroLia.Platform.InterfaceProvider.vCenter.Common.Auth;

/// <summary>
/// Access mode of a console role permission
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
internal enum AccessType
{
    [EnumMember(Value = "read")]
    Read,

    [EnumMember(Value = "write")]
    Write,
}
