using System.Collections;

namespace Genesy.Nodes;

/// <summary>
/// The result of a query: an ordered sequence of items, nodes or plain values. Enumerating it
/// yields the items as they are.
/// </summary>
public interface INodeResult : IEnumerable
{
    /// <summary>
    /// The items as nodes; plain values are wrapped into constant nodes.
    /// </summary>
    IEnumerable<INode> Nodes();

    /// <summary>
    /// The first node of the result, or null when there is none.
    /// </summary>
    INode SingleNode();

    /// <summary>
    /// True when the result holds no item.
    /// </summary>
    bool IsEmpty { get; }

    /// <summary>
    /// True when every item of the result is a node.
    /// </summary>
    bool HasOnlyNodes { get; }
}
