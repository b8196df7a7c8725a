/*
 * Adds an extension that treats a null sequence like an empty one.
 */
namespace LanroLia.Utils.Extensions
{
    public static class CollectionExtensions
    {
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> source)
        {
            return source == null || !source.Any();
        }
    }
}
