// Stand-in for the outside library System.Extension, which no package registry serves:
// a sequence made of one item.
using System.Collections.Generic;

namespace System.Extension
{
    /// <summary>
    /// Makes one-item sequences.
    /// </summary>
    public static class SingleEnumerable
    {
        /// <summary>
        /// Returns a sequence holding only <paramref name="item"/> (a null item included).
        /// </summary>
        public static IEnumerable<T> Create<T>(this T item)
        {
            yield return item;
        }
    }
}
