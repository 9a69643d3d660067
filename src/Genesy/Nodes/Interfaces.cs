namespace Genesy.Nodes;

/// <summary>
/// An object that can be executed with arguments.
/// </summary>
public interface IExecutable
{
    object Execute(params object[] arguments);
}

/// <summary>
/// An object that holds tag nodes.
/// </summary>
public interface ITaggable
{
    void AppendTag(INode tagNode);

    IEnumerable<INode> Tags();
}

/// <summary>
/// An object that hands out a value.
/// </summary>
public interface IValueProvider
{
    /// <summary>
    /// The value, converted to the required type where the provider can; null means as it is.
    /// </summary>
    object Value(Type requiredType);
}

/// <summary>
/// An object with a unique identifier; two objects with the same identifier stand for the same
/// thing.
/// </summary>
public interface IIdentifier
{
    string Identifier();
}
