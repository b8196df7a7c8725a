/*
 * Declares the appliance state enum, which StringEnumConverter writes to and reads from JSON as
 * names.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;

namespace MiveRel.vCenter.Utils.Models
{
    /// <summary>
    /// Текущее состояние appliance
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ApplianceState
    {
        READY,
        /// <summary>
        /// READY is 0 and OFF_LINE is 10, but JSON carries the names rather than these numbers.
        /// </summary>
        OFF_LINE = 10,
    }
}
