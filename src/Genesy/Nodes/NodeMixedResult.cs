using System.Collections;

namespace Genesy.Nodes;

/// <summary>
/// A query result that mixes nodes and plain values in the order they were appended.
/// </summary>
public sealed class NodeMixedResult : INodeResult, IValueProvider
{
    private readonly List<object> _items = new List<object>();
    private INode[] _nodesCache;

    public NodeMixedResult()
    {
    }

    /// <summary>
    /// A result holding the given content, appended as by <see cref="Append"/>.
    /// </summary>
    public NodeMixedResult(object content)
    {
        Append(content);
    }

    /// <summary>
    /// Appends an item. Null is ignored. A query result or a collection (other than a string)
    /// gives its items; a node or any other value goes in as one item.
    /// </summary>
    public void Append(object item)
    {
        switch (item)
        {
            case null:
                return;
            case INode node:
                AppendItem(node);
                break;
            case string text:
                AppendItem(text);
                break;
            case INodeResult result:
                foreach (var part in result)
                    AppendItem(part);
                break;
            case IEnumerable list:
                foreach (var part in list)
                {
                    if (part is INodeResult partResult)
                        Append(partResult);
                    else
                        AppendItem(part);
                }
                break;
            default:
                AppendItem(item);
                break;
        }
    }

    private void AppendItem(object item)
    {
        if (item == null)
            return;

        _items.Add(item);
        _nodesCache = null;
    }

    /// <summary>
    /// The items as nodes. Plain values are wrapped through <see cref="ConstantNode.Create"/>
    /// once, so repeated calls return the same nodes.
    /// </summary>
    public IEnumerable<INode> Nodes()
    {
        if (_nodesCache == null)
            _nodesCache = _items.Select(a => a as INode ?? ConstantNode.Create(a)).ToArray();

        return _nodesCache;
    }

    public INode SingleNode()
    {
        return Nodes().FirstOrDefault();
    }

    public bool IsEmpty
    {
        get { return _items.Count == 0; }
    }

    public bool HasOnlyNodes
    {
        get { return _items.All(a => a is INode); }
    }

    /// <summary>
    /// Null when empty, the item when there is one, otherwise the list of items. The required type
    /// is not applied.
    /// </summary>
    public object Value(Type requiredType)
    {
        switch (_items.Count)
        {
            case 0:
                return null;
            case 1:
                return _items[0];
            default:
                return _items.ToArray();
        }
    }

    public IEnumerator GetEnumerator()
    {
        return _items.GetEnumerator();
    }
}
