using LanroLia.Utils.Serialization;
using RestSharp;

namespace LanroLia.Utils.Extensions
{
    public static class RestResponseExtensions
    {
        /// <summary>Deserializes the JSON content of a response; default when it has no content.</summary>
        public static T GetResult<T>(this RestResponse response)
        {
            return string.IsNullOrWhiteSpace(response?.Content) ? default : JsonSerializationHelper.FromJson<T>(response.Content);
        }

        /// <summary>Sets the request body to the JSON of the object, with its [DataMember] names.</summary>
        public static RestRequest AddJson(this RestRequest request, object body)
        {
            return request.AddStringBody(JsonSerializationHelper.ToJson(body), DataFormat.Json);
        }
    }
}
