/*
 * Newtonsoft converter for DateTime and DateTime? that writes one fixed invariant-culture format
 * with milliseconds. It reads Date tokens, integer Unix times and date strings. Null or blank
 * input gives null for DateTime? and default(DateTime) otherwise.
 */
using System.Globalization;
using Newtonsoft.Json;

namespace LanroLia.Utils.Serialization.Json.Converters
{
    /// <summary>
    ///     A date and time carried in JSON as an ISO 8601 string (read also from other date strings and from
    ///     Unix time in seconds or milliseconds).
    /// </summary>
    public class JsonDateTimeConverter : JsonConverter
    {
        /// <summary>
        /// The K specifier adds "Z" for Utc values, the local offset for Local values, and nothing
        /// for Unspecified ones.
        /// </summary>
        public const string Format = "yyyy-MM-dd'T'HH:mm:ss.fffK";

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DateTime) || objectType == typeof(DateTime?);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value is DateTime dateTime)
            {
                writer.WriteValue(dateTime.ToString(Format, CultureInfo.InvariantCulture));
            }
            else
            {
                // Reached for a null DateTime?, which is written as JSON null.
                writer.WriteNull();
            }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.Null:
                    return objectType == typeof(DateTime?) ? null : default(DateTime);
                case JsonToken.Date:
                    // The reader yields DateTimeOffset when its DateParseHandling asks for it, and
                    // that value is converted to UTC. A plain DateTime is returned unchanged, with
                    // its Kind.
                    return reader.Value is DateTimeOffset offset ? offset.UtcDateTime : (DateTime)reader.Value!;
                case JsonToken.Integer:
                    var number = Convert.ToInt64(reader.Value, CultureInfo.InvariantCulture);
                    // Numbers above 99999999999 count as milliseconds, so a 13-digit value reads
                    // as milliseconds and a 10-digit one as seconds. Negative values take the
                    // seconds branch, and values out of range throw ArgumentOutOfRangeException.
                    return number > 99999999999
                        ? DateTimeOffset.FromUnixTimeMilliseconds(number).UtcDateTime
                        : DateTimeOffset.FromUnixTimeSeconds(number).UtcDateTime;
                case JsonToken.String:
                    var text = (string)reader.Value;
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        return objectType == typeof(DateTime?) ? null : default(DateTime);
                    }

                    // With RoundtripKind, a trailing "Z" gives Kind Utc, an explicit offset is
                    // converted to local time, and no zone gives Unspecified. Text that cannot be
                    // parsed throws FormatException.
                    return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                default:
                    throw new JsonSerializationException($"Unexpected token {reader.TokenType} for a date");
            }
        }
    }
}
