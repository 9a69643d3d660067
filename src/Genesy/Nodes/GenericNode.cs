using Talnovia.ServiceModel;

namespace Genesy.Nodes;

/// <summary>
/// An in-memory node with a name, an optional value and a list of children. Its only type is its
/// name.
/// </summary>
public class GenericNode : ServiceObject, INode
{
    private readonly string _name;
    private readonly NodeParentDisposition _childDisposition;
    private readonly NodeType[] _types;
    private List<INode> _childNodes;

    public GenericNode(string name)
        : this(name, NodeParentDisposition.None)
    {
    }

    /// <summary>
    /// The child disposition applies to every child appended with
    /// <see cref="NodeParentDisposition.None"/>.
    /// </summary>
    public GenericNode(string name, NodeParentDisposition childDisposition)
    {
        _name = name;
        _childDisposition = childDisposition;
        _types = [new NodeType { Name = name, Level = 0 }];
    }

    public string Name
    {
        get { return _name; }
    }

    public INode Parent { get; set; }

    public object Value { get; set; }

    public IEnumerable<NodeType> Types()
    {
        return _types;
    }

    public IEnumerable<INode> ChildNodes(string name, string[] types)
    {
        if (_childNodes == null)
            return [];

        return _childNodes.Where(a => a.IsOfNameAndAllTypes(name, types));
    }

    /// <summary>
    /// Adds the child at the end. The child is adopted, that is its parent becomes this node, when
    /// the disposition (the given one, or else the node's child disposition) is
    /// <see cref="NodeParentDisposition.Always"/>, or when the child has no parent yet and the
    /// disposition is not <see cref="NodeParentDisposition.HardParent"/>. A node
    /// that already has a parent elsewhere is listed here without being taken away from it.
    /// </summary>
    public void AppendChild(INode node, NodeParentDisposition parentDisposition)
    {
        if (node == null)
            return;

        _childNodes ??= new List<INode>();
        _childNodes.Add(node);

        var disposition = parentDisposition != NodeParentDisposition.None ? parentDisposition : _childDisposition;
        // A query container (the loop step's) only lists: adopting a parentless root would make a
        // loop over ".." never end.
        if (disposition == NodeParentDisposition.Always || (node.Parent == null && disposition != NodeParentDisposition.HardParent))
            node.Parent = this;
    }

    public override string ToString()
    {
        return this.Path();
    }
}
