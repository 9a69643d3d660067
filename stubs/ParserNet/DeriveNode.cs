// Stand-in for the outside parsing library ParserNet, which no package registry serves:
// the derivation tree that GenesyParser builds, with only the members that genesy uses.
using System.Collections.Generic;

namespace ParserNet
{
    /// <summary>
    /// A node of a derivation tree: a grammar symbol with the source text it covers and its children.
    /// </summary>
    public class DeriveNode
    {
        private readonly List<DeriveNode> _children = new List<DeriveNode>();

        public DeriveNode(int symbolId, string text)
        {
            SymbolId = symbolId;
            Text = text;
        }

        /// <summary>Grammar symbol number.</summary>
        public int SymbolId { get; }

        /// <summary>Source text covered by the node (the token text for a leaf).</summary>
        public string Text { get; set; }

        /// <summary>Index of the grammar alternative that matched.</summary>
        public int AltIndex { get; set; }

        public IList<DeriveNode> Children => _children;

        public DeriveNode Parent { get; private set; }

        /// <summary>The object built from this node.</summary>
        public object Tag { get; set; }

        public TextPositionInfo TextStart { get; set; }

        public TextPositionInfo TextEnd { get; set; }

        /// <summary>Name of the parsed file; held by the root node.</summary>
        public string FileName { get; set; }

        /// <summary>The root of the tree this node belongs to.</summary>
        public DeriveNode Root => Parent == null ? this : Parent.Root;

        /// <summary>
        /// Appends a child node and makes this node its parent.
        /// </summary>
        public DeriveNode AddChild(DeriveNode child)
        {
            child.Parent = this;
            _children.Add(child);
            return child;
        }
    }
}
