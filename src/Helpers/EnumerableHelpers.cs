using System.Collections.Generic;
using System.Linq;

namespace GraphConnector.Helpers
{
    public static class EnumerableHelpers
    {
        /// <summary>
        /// Each item with its position in the sequence, starting from zero.
        /// </summary>
        public static IEnumerable<(T item, int index)> WithIndex<T>(this IEnumerable<T> source)
        {
            return source?.Select((item, index) => (item, index)) ?? Enumerable.Empty<(T, int)>();
        }
    }
}
