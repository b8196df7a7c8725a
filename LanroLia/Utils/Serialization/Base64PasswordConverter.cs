/*
 * Newtonsoft converter for string values. It writes them through Base64DataConverter.ToBase64 and
 * reads them back with FromBase64. JSON null reads as null, and any other non-string token raises
 * JsonSerializationException.
 */
using LanroLia.Common.DataConverter;
using Newtonsoft.Json;

namespace LanroLia.Utils.JsonConverters
{
    /// <summary>A password carried in JSON as base64 of its UTF-8 bytes.</summary>
    public class Base64PasswordConverter : JsonConverter<string>
    {
        public override void WriteJson(JsonWriter writer, string value, JsonSerializer serializer)
        {
            writer.WriteValue(Base64DataConverter.ToBase64(value));
        }

        public override string ReadJson(JsonReader reader, Type objectType, string existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            if (reader.TokenType != JsonToken.String)
            {
                throw new JsonSerializationException($"Unexpected token {reader.TokenType} for a base64 password");
            }

            try
            {
                // A FormatException from decoding is wrapped so that callers see a
                // JsonSerializationException that keeps the original error as its inner exception.
                return Base64DataConverter.FromBase64((string)reader.Value);
            }
            catch (FormatException e)
            {
                throw new JsonSerializationException("Password is not valid base64", e);
            }
        }
    }
}
