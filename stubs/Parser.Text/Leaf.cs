// Stand-in for the outside parsing library Parser.Text, which no package registry serves:
// the leaf of a tree that knows its parent, and the walk up its ancestors.
using System.Collections.Generic;

namespace Parser.Text
{
    /// <summary>
    /// A member of a tree that knows its parent.
    /// </summary>
    public interface ILeaf<T>
    {
        /// <summary>The parent, or null at the root.</summary>
        T Parent { get; }
    }

    /// <summary>
    /// Walks trees of <see cref="ILeaf{T}"/>.
    /// </summary>
    public static class LeafExtensions
    {
        /// <summary>
        /// Yields the parent, the parent's parent and so on up to the root, without the leaf itself.
        /// </summary>
        public static IEnumerable<T> Ancestor<T>(this ILeaf<T> leaf) where T : class, ILeaf<T>
        {
            if (leaf == null)
                yield break;

            for (var current = leaf.Parent; current != null; current = current.Parent)
                yield return current;
        }
    }
}
