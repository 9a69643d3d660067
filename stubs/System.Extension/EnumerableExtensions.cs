// Stand-in for the outside library System.Extension, which no package registry serves:
// helpers on untyped and typed sequences.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Parser.Text;

namespace System.Extension
{
    /// <summary>
    /// Helpers on sequences.
    /// </summary>
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Counts the items, stopping at two: returns 0, 1 or 2.
        /// </summary>
        public static int CountMaxTwo(this IEnumerable source)
        {
            var count = 0;
            var enumerator = source.GetEnumerator();
            try
            {
                while (count < 2 && enumerator.MoveNext())
                    count++;
            }
            finally
            {
                (enumerator as IDisposable)?.Dispose();
            }

            return count;
        }

        /// <summary>
        /// Returns the first item, or null when the sequence is empty.
        /// </summary>
        public static object FirstObject(this IEnumerable source)
        {
            var enumerator = source.GetEnumerator();
            try
            {
                return enumerator.MoveNext() ? enumerator.Current : null;
            }
            finally
            {
                (enumerator as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// Returns true when every item of <paramref name="items"/> is in <paramref name="source"/>.
        /// </summary>
        public static bool ContainsAll<T>(this IEnumerable<T> source, IEnumerable<T> items)
        {
            if (items == null)
                return true;

            var set = new HashSet<T>(source);
            return items.All(set.Contains);
        }

        /// <summary>
        /// Yields the leaf itself, then its parent, the parent's parent and so on up to the root.
        /// </summary>
        public static IEnumerable<T> AncestorOrSelf<T>(this ILeaf<T> leaf) where T : class, ILeaf<T>
        {
            for (var current = leaf as T; current != null; current = current.Parent)
                yield return current;
        }
    }
}
