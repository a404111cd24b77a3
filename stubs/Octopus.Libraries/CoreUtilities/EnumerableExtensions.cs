// Stand-in for Octopus.CoreUtilities.Extensions: the collection and string extensions part 001 calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Octopus.CoreUtilities.Extensions
{
    public static class EnumerableExtensions
    {
        const int DefaultBlockSize = 500;

        /// <summary>
        /// For example, a and b give "'a', 'b'".
        /// </summary>
        public static string ToSingleQuotedCommaSeperated(this IEnumerable<string> items)
        {
            return string.Join(", ", items.Select(item => "'" + item + "'"));
        }

        public static IEnumerable<T> NotNull<T>(this IEnumerable<T> items)
        {
            return items.Where(item => item != null);
        }

        public static string NewLineSeparate(this IEnumerable<string> items)
        {
            return string.Join(Environment.NewLine, items);
        }

        /// <summary>
        /// Splits the items into arrays of at most size items (a default size when size is not
        /// positive). Each enumeration reads the source again.
        /// </summary>
        public static IEnumerable<T[]> BatchWithBlockSize<T>(this IEnumerable<T> items, int size = default)
        {
            var blockSize = size > 0 ? size : DefaultBlockSize;
            var batch = new List<T>(blockSize);
            foreach (var item in items)
            {
                batch.Add(item);
                if (batch.Count == blockSize)
                {
                    yield return batch.ToArray();
                    batch.Clear();
                }
            }

            if (batch.Count > 0)
                yield return batch.ToArray();
        }
    }

    public static class StringExtensions
    {
        /// <summary>
        /// Appends "s" unless the count is exactly one: "project" with 2 gives "projects".
        /// </summary>
        public static string Plural(this string noun, int count)
        {
            return count == 1 ? noun : noun + "s";
        }
    }
}
