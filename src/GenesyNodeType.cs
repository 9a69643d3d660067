/*
 * Node type that adds flags and a version number to NodeType.
 */
using Genesy.Nodes;

namespace Genesy.Core;

public class GenesyNodeType : NodeType
{
    public GenesyNodeTypeFlags Flags;
    public int Version;
}
