/*
 * Element part that carries a single tag node.
 */
using Genesy.Nodes;

namespace Genesy.Core
{
    public sealed class GenesyElementNodeTag : GenesyElementNodePart
    {
        public INode TagNode;
    }
}
