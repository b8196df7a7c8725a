using LanroLia.Common.DTO.Platform;

using System.Net.Http;
using Newtonsoft.Json;

namespace MiveRel.vCenterPlugin.Setup.Rest.Models;

/// <summary>
/// Status of Plugin interface
/// </summary>
[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
public enum PluginInterfaceValidationStatus
{
    /// <summary>
    /// Interface is valid
    /// </summary>
    VALID,
    /// <summary>
    /// Interface is in use already
    /// </summary>
    IN_USE = 10,
    /// <summary>
    /// Interface is not allowed to be used
    /// </summary>
    OUT_OF_RANGE = 11,
    /// <summary>
    /// Interface is in incorrect subnet
    /// </summary>
    OUT_OF_SUBNET = 12,
    /// <summary>
    /// Interface has incorrect IP address
    /// </summary>
    INVALID_ADDRESS = 13,
    /// <summary>
    /// Validation failed
    /// </summary>
    VALIDATION_FAIL = 20,
}
