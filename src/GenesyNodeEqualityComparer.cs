using System.Collections.Generic;
using Genesy.Nodes;

namespace Genesy.Core
{
    /// <summary>
    /// An equality comparer usable on any INode object implementing IIdentifier : like GenesyReference and any GenesyElementNode 
    /// </summary>
    public class GenesyNodeEqualityComparer : IEqualityComparer<INode>
    {
        public static GenesyNodeEqualityComparer Instance = new GenesyNodeEqualityComparer();

        GenesyNodeEqualityComparer() {}

        /// <summary>
        /// Throws on a null x, because the extension is called on x before anything else.
        /// </summary>
        public bool Equals(INode x, INode y)
        {
            return x.EqualsToNode(y);
        }

        /// <summary>
        /// Nodes with the same identifier hash alike, which matches Equals. Nodes without an
        /// identifier fall back to their own hash.
        /// </summary>
        public int GetHashCode(INode obj)
        {
            if (obj == null) return 0;
            
            var identifier = obj.Identifier();
            if (identifier != null) return identifier.GetHashCode();
            
            return obj.GetHashCode();
        }
    }
}
