// Stand-in of the server core: the string and collection extensions part 001 calls.
using System.Collections.Generic;
using System.Linq;

namespace Octopus.Shared.Util
{
    public static class StringHelperExtensions
    {
        /// <summary>
        /// Cuts a longer value to maxLength characters, the last three being "..."; null stays
        /// null.
        /// </summary>
        public static string LimitWithEllipses(this string value, int maxLength)
        {
            if (value == null || value.Length <= maxLength)
                return value;
            return value.Substring(0, System.Math.Max(0, maxLength - 3)) + "...";
        }

        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// For example, a, b and c give "a, b and c".
        /// </summary>
        public static string AndList(this IEnumerable<string> items)
        {
            var list = items.ToList();
            return list.Count <= 1 ? string.Join("", list) : string.Join(", ", list.Take(list.Count - 1)) + " and " + list.Last();
        }
    }

    public static class CollectionHelperExtensions
    {
        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
                collection.Add(item);
        }

        public static void AddRangeUnique<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                if (!collection.Contains(item))
                    collection.Add(item);
            }
        }
    }
}
