/*
 * Declares the node value kinds and a node component that reports its kind.
 */
using Genesy.Nodes;

namespace Genesy.Core;

public enum GenesyNodeValueType
{
    None, Componet, Node
}

public interface IGenesyNodeValueProvider : INodeComponent
{
    GenesyNodeValueType ValueType { get; }
}
