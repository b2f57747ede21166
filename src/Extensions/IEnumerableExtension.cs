/*
 * Null-tolerant emptiness checks for any sequence.
 */
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api.RalvoRio.Extensions
{
    public static class IEnumerableExtension
    {
        public static bool IsAny<T>(this IEnumerable<T> collection)
        {
            // The null check runs first, so a null collection gives false instead of throwing.
            return collection != null && collection.Any();
        }

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> collection)
        {
            return !collection.IsAny();
        }
    }
}
