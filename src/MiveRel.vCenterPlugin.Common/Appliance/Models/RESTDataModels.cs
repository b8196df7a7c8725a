/*
 * ScriptOutputResult holds a script run's JSON reply: type, completion status and a raw result
 * token.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MiveRel.vCenterPlugin.Common.Appliance.Models
{
    public enum ScriptExecutionStatus { Completed, Failed }

    internal class ScriptOutputResult
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("status")]
        public ScriptExecutionStatus Status { get; set; }

        [JsonProperty("result")]
        public JToken JsonResult { get; set; }

        [JsonIgnore]
        public JArray Result
        {
            // Returns null when the result is an object, a scalar or missing, not an array.
            get => JsonResult as JArray;
        }
    }
}
