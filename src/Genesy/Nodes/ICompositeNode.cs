namespace Genesy.Nodes;

/// <summary>
/// A node built from components: each component, executed in its environment, adds children,
/// values or tags to the node.
/// </summary>
public interface ICompositeNode : INode, IIdentifier
{
    /// <summary>
    /// The component instances attached to the node.
    /// </summary>
    IEnumerable<INodeComponentInstance> Components();

    /// <summary>
    /// Attaches a component that runs in the given environment.
    /// </summary>
    INodeComponentInstance AppendComponent(INodeComponent component, NodeComponentEnvironment environment);
}

/// <summary>
/// A node that can create instances of itself with arguments.
/// </summary>
public interface IInstanciableNode
{
    /// <summary>
    /// Creates an instance with the given argument values; null means no arguments.
    /// </summary>
    INode CreateInstance(IEnumerable<object> argumentsValues);
}

/// <summary>
/// A part of a composite node's definition.
/// </summary>
public interface INodeComponent
{
    /// <summary>
    /// Components run in order of priority.
    /// </summary>
    int Priority { get; }

    /// <summary>
    /// Runs the component on its container node.
    /// </summary>
    bool Execute(ICompositeNode container, NodeComponentEnvironment environment);
}

/// <summary>
/// A component attached to a composite node, with the environment it runs in.
/// </summary>
public interface INodeComponentInstance
{
    INodeComponent Component { get; }
    NodeComponentEnvironment Environment { get; }
    ICompositeNode Container { get; }
}

/// <summary>
/// The environment a component runs in. The engine derives its own environment from it.
/// </summary>
public abstract class NodeComponentEnvironment
{
}
