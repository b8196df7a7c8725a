using Newtonsoft.Json;

namespace LanroLia.Utils.Serialization
{
    public static class JsonSerializationHelper
    {
        /// <summary>The JSON settings of the platform: [DataMember] names, nulls left out.</summary>
        public static JsonSerializerSettings Settings { get; } = new()
        {
            ContractResolver = new DataMemberContractResolver(),
            NullValueHandling = NullValueHandling.Ignore
        };

        public static string ToJson(object value)
        {
            return JsonConvert.SerializeObject(value, Settings);
        }

        public static T FromJson<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json, Settings);
        }

        /// <summary>Serializes an object to JSON with the platform settings.</summary>
        public static string ToJsonNew(this object value)
        {
            return ToJson(value);
        }
    }
}
