/*
 * Pairs a parsed derivation node with its start and end text positions, all three serialized as
 * properties.
 */
using Genesy.Nodes.Serialization;
using ParserNet;

namespace Genesy.Core.Edit
{
    [SerializerOperation(@"
        Prop Node    
        Prop StartPosition
        Prop EndPosition")]
    public class GenesyInstruction
    {
        public DeriveNode Node;
        public TextPositionInfo StartPosition;
        public TextPositionInfo EndPosition;
    }
}
