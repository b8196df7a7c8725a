using Newtonsoft.Json.Converters;
using System.Text.Json.Serialization;

namespace MiveRel.vCenter.Utils.Models
{
    /// <summary>
    /// Текущее состояние appliance
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ApplianceState
    {
        READY,
        OFF_LINE = 10,
    }
}
