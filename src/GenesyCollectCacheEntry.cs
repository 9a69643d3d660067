/*
 * Pairs a node sequence with the key of a collect request, namely element type, context strings
 * and flags. EqualsCollect tells whether another request, given as separate values or as another
 * entry, has the same key.
 */
using System.Collections.Generic;
using System.Linq;
using Genesy.Nodes;

namespace Genesy.Core
{
    public class GenesyCollectCacheEntry
    {
        public GenesyReference ElementType;
        public string[] Context;
        public IEnumerable<INode> Nodes;
        public GenesyCollectFlags Flags;

        /// <summary>
        /// Compares the cheapest fields first: flags, then the element type through its Equals, and
        /// the context last.
        /// </summary>
        public bool EqualsCollect(GenesyReference otherElementType, IEnumerable<string> otherContext, GenesyCollectFlags otherFlags)
        {
            if (this.Flags != otherFlags)
            {
                return false;
            }

            if (!this.ElementType.Equals(otherElementType))
            {
                return false;
            }

            // Reference-equal contexts, both null included, match without any scan.
            if (this.Context != otherContext)
            {
                if (this.Context != null)
                {
                    // Lengths must match. otherContext.Count() may enumerate the whole sequence
                    // when it is not a collection.
                    if ((otherContext == null) || (this.Context.Length != otherContext.Count()))
                    {
                        return false;
                    }

                    // Each entry here must appear somewhere in the other context, so order is
                    // ignored: {"a","b"} matches {"b","a"}.
                    foreach (var myCtx in this.Context)
                    {
                        bool found = false;
                        foreach (var ctx in otherContext)
                        {
                            if (ctx.Equals(myCtx))
                            {
                                found = true;
                                break;
                            }
                        }

                        if (!found)
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        public bool EqualsCollect(GenesyCollectCacheEntry item)
        {
            return EqualsCollect(item.ElementType, item.Context, item.Flags);
        }
    }
}
