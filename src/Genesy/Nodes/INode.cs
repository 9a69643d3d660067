namespace Genesy.Nodes;

/// <summary>
/// A node of the generation model: a name, a parent, typed children and an optional value.
/// </summary>
public interface INode
{
    /// <summary>
    /// The node name, used by navigation and by the name filter of <see cref="ChildNodes"/>.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// The node above this one, or null for a root.
    /// </summary>
    INode Parent { get; set; }

    /// <summary>
    /// The children that have the given name and carry every given type. A null or empty name and
    /// null or empty types each turn that filter off.
    /// </summary>
    IEnumerable<INode> ChildNodes(string name, string[] types);

    /// <summary>
    /// The types of the node, each with its level in the type hierarchy.
    /// </summary>
    IEnumerable<NodeType> Types();

    /// <summary>
    /// The value of the node; null when it has none.
    /// </summary>
    object Value { get; set; }

    /// <summary>
    /// Adds a child. The disposition tells whether the child is adopted, that is whether its
    /// parent becomes this node.
    /// </summary>
    void AppendChild(INode node, NodeParentDisposition parentDisposition);
}
