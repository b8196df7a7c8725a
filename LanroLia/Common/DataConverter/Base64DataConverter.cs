/*
 * Converts strings to and from Base64 through their UTF-8 bytes; null passes through as null.
 */
using System.Text;

namespace LanroLia.Common.DataConverter
{
    public static class Base64DataConverter
    {
        public static string ToBase64(string value)
        {
            return value == null ? null : Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        }

        public static string FromBase64(string value)
        {
            // Input that is not valid Base64 throws FormatException.
            return value == null ? null : Encoding.UTF8.GetString(Convert.FromBase64String(value));
        }
    }
}
