namespace Genesy.Nodes;

/// <summary>
/// Resolves names to nodes. A resolver raises <see cref="ResolverVersionChanged"/> whenever the
/// names it resolves change, so that listeners can drop what they derived from it.
/// </summary>
public interface INodeResolver
{
    /// <summary>
    /// The node with the given name, seen from the context node, or null.
    /// </summary>
    INode ResolveSingleNode(string name, INode contextNode);

    /// <summary>
    /// Every node with the given name, seen from the context node.
    /// </summary>
    IEnumerable<INode> ResolveNodes(string name, INode contextNode);

    /// <summary>
    /// The names this resolver knows; null when it cannot list them.
    /// </summary>
    IEnumerable<string> EnumResolverNames();

    /// <summary>
    /// Raised when <see cref="ResolverVersion"/> changes.
    /// </summary>
    event EventHandler ResolverVersionChanged;

    /// <summary>
    /// A counter that grows with every change of the resolved names.
    /// </summary>
    int ResolverVersion { get; }
}
