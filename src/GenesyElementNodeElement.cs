/*
 * Holds a node as an element part and reports, by type test, whether it is a GenesyPropertyNode or
 * a GenesyElementNode; a null Node gives false for both.
 */
using Genesy.Nodes;

namespace Genesy.Core
{
    public class GenesyElementNodeElement : GenesyElementNodePart
    {
        public INode Node;

        public bool IsPropertyNode
        {
            get
            {
                return (Node is GenesyPropertyNode);
            }
        }

        public bool IsElementNode
        {
            get
            {
                return (Node is GenesyElementNode);
            }
        }
    }
}
