using System.Collections;
using System.Globalization;

namespace Genesy.Nodes;

/// <summary>
/// Query helpers over nodes, node sets and the lists that values come in.
/// </summary>
public static class NodeQuery
{
    /// <summary>
    /// The separator of the names in <see cref="Path"/>: the navigation operator of the language.
    /// </summary>
    public const string PathSeparator = "\\";

    #region --- Children and parents ---

    /// <summary>
    /// All the children of the node.
    /// </summary>
    public static IEnumerable<INode> ChildNodes(this INode node)
    {
        return node.ChildNodes(null, null);
    }

    /// <summary>
    /// The children of the node with the given name; a null or empty name gives all of them.
    /// </summary>
    public static IEnumerable<INode> ChildNodes(this INode node, string name)
    {
        return node.ChildNodes(name, null);
    }

    /// <summary>
    /// The children of every node of the set, in order.
    /// </summary>
    public static IEnumerable<INode> ChildNodes(this IEnumerable<INode> nodes)
    {
        return nodes.SelectMany(a => a.ChildNodes(null, null));
    }

    /// <summary>
    /// The children of every node of the set that have the name and carry all the types, as
    /// <see cref="INode.ChildNodes(string, string[])"/> filters them.
    /// </summary>
    public static IEnumerable<INode> ChildNodes(this IEnumerable<INode> nodes, string name, string[] types)
    {
        return nodes.SelectMany(a => a.ChildNodes(name, types));
    }

    /// <summary>
    /// The first child with the given name, or null.
    /// </summary>
    public static INode Child(this INode node, string name)
    {
        return node.ChildNodes(name, null).FirstOrDefault();
    }

    /// <summary>
    /// The parents of the nodes of the set, each once; nodes without a parent give nothing.
    /// </summary>
    public static IEnumerable<INode> Parent(this IEnumerable<INode> nodes)
    {
        return nodes.Select(a => a.Parent).Where(a => a != null).Distinct();
    }

    /// <summary>
    /// The parent, its parent and so on up to the root; the node itself is not included.
    /// </summary>
    public static IEnumerable<INode> Ancestors(this INode node)
    {
        return node.AncestorsOrSelf().Skip(1);
    }

    /// <summary>
    /// The node, its parent and so on up to the root, which comes last. A chain that loops back
    /// stops before the first node met twice.
    /// </summary>
    public static IEnumerable<INode> AncestorsOrSelf(this INode node)
    {
        var visited = new HashSet<INode>(ReferenceEqualityComparer.Instance);
        for (var current = node; current != null && visited.Add(current); current = current.Parent)
            yield return current;
    }

    /// <summary>
    /// The names from the root down to the node, joined by <see cref="PathSeparator"/>, for
    /// example <c>Model\Table\Column</c>.
    /// </summary>
    public static string Path(this INode node)
    {
        return string.Join(PathSeparator, node.AncestorsOrSelf().Reverse().Select(a => a.Name));
    }

    /// <summary>
    /// Appends the child with no disposition of its own, so the parent applies its default.
    /// </summary>
    public static void AppendChild(this INode parent, INode child)
    {
        parent.AppendChild(child, NodeParentDisposition.None);
    }

    /// <summary>
    /// Appends each child in turn, as <see cref="AppendChild(INode, INode)"/> does.
    /// </summary>
    public static void AppendChild(this INode parent, IEnumerable<INode> children)
    {
        foreach (var child in children)
            parent.AppendChild(child, NodeParentDisposition.None);
    }

    #endregion

    #region --- Names and types ---

    /// <summary>
    /// True when the node has the name and carries every one of the types. A null or empty name,
    /// and null or empty types, each turn that test off.
    /// </summary>
    public static bool IsOfNameAndAllTypes(this INode node, string name, string[] types)
    {
        if (!string.IsNullOrEmpty(name) && node.Name != name)
            return false;

        if (types == null || types.Length == 0)
            return true;

        var nodeTypes = node.Types().Select(a => a.Name).ToArray();
        return types.All(a => nodeTypes.Contains(a));
    }

    /// <summary>
    /// The nodes that carry the type.
    /// </summary>
    public static IEnumerable<INode> OfType(this IEnumerable<INode> nodes, string typeName)
    {
        return nodes.Where(a => a.Types().Any(b => b.Name == typeName));
    }

    /// <summary>
    /// The nodes that do not carry the type.
    /// </summary>
    public static IEnumerable<INode> NotOfType(this IEnumerable<INode> nodes, string typeName)
    {
        return nodes.Where(a => !a.Types().Any(b => b.Name == typeName));
    }

    #endregion

    #region --- Results and instances ---

    /// <summary>
    /// A result that holds the node; a null node gives an empty result.
    /// </summary>
    public static INodeResult ToResult(this INode node)
    {
        var result = new NodeMixedResult();
        result.Append(node);
        return result;
    }

    /// <summary>
    /// A result that holds the nodes, in order; null nodes are left out.
    /// </summary>
    public static INodeResult ToResult(this IEnumerable<INode> nodes)
    {
        var result = new NodeMixedResult();
        if (nodes != null)
        {
            foreach (var node in nodes)
                result.Append(node);
        }
        return result;
    }

    /// <summary>
    /// A result that holds the value of each node in place of the node.
    /// </summary>
    public static INodeResult Value(this IEnumerable<INode> nodes)
    {
        var result = new NodeMixedResult();
        foreach (var node in nodes)
            result.Append(node.Value);
        return result;
    }

    /// <summary>
    /// An instance of the node made with the arguments when the node can be instantiated;
    /// otherwise the node itself.
    /// </summary>
    public static INode CreateInstance(this INode node, object[] argumentsValues)
    {
        var instanciable = node as IInstanciableNode;
        if (instanciable == null)
            return node;

        return instanciable.CreateInstance(argumentsValues);
    }

    /// <summary>
    /// <see cref="CreateInstance(INode, object[])"/> for each node, done at once.
    /// </summary>
    public static IEnumerable<INode> CreateInstance(this IEnumerable<INode> nodes, object[] argumentsValues)
    {
        return nodes.Select(a => a.CreateInstance(argumentsValues)).ToArray();
    }

    #endregion

    #region --- Lists ---

    /// <summary>
    /// The items of a value, one level deep: a collection (a query result included) gives its
    /// items, a string or any other single value gives a list of itself, and null gives an empty
    /// list.
    /// </summary>
    public static IList ExtractList(this object obj)
    {
        var result = new List<object>();

        if (obj is IEnumerable items && !(obj is string) && !(obj is INode))
        {
            foreach (var item in items)
                result.Add(item);
        }
        else if (obj != null)
        {
            result.Add(obj);
        }

        return result;
    }

    /// <summary>
    /// The items of a value as by <see cref="ExtractList(object)"/>, as <typeparamref name="T"/>.
    /// An item that is not a <typeparamref name="T"/> gives the value it provides, or its
    /// conversion when <typeparamref name="T"/> is a simple type; items that give neither are left
    /// out.
    /// </summary>
    public static IList<T> ExtractList<T>(this object obj)
    {
        var result = new List<T>();

        foreach (var item in ExtractList(obj))
        {
            if (TryConvert(item, out T value))
                result.Add(value);
        }

        return result;
    }

    /// <summary>
    /// Every item of a value, with nested collections flattened at every depth. Strings are
    /// single items; null gives nothing.
    /// </summary>
    public static IEnumerable ExtractAndLinearizeList(object obj)
    {
        var result = new List<object>();
        Linearize(obj, result);
        return result;
    }

    private static void Linearize(object obj, List<object> result)
    {
        if (obj is IEnumerable items && !(obj is string) && !(obj is INode))
        {
            foreach (var item in items)
                Linearize(item, result);
        }
        else if (obj != null)
        {
            result.Add(obj);
        }
    }

    /// <summary>
    /// Null for an empty sequence, the item for a sequence of one, otherwise all the items: the
    /// sequence itself when it is already a list, a new list otherwise.
    /// </summary>
    public static object NullOneOrMany(this IEnumerable source)
    {
        if (source == null)
            return null;

        // A list is used as it is; any other sequence (a result included) is copied once.
        IList list = source is IList items && !(source is INodeResult) ? items : source.Cast<object>().ToList();
        switch (list.Count)
        {
            case 0:
                return null;
            case 1:
                return list[0];
            default:
                return list;
        }
    }

    private static bool TryConvert<T>(object item, out T value)
    {
        if (item is T direct)
        {
            value = direct;
            return true;
        }

        // A node or result that provides a value is read for it.
        if (item is IValueProvider provider)
        {
            var provided = provider.Value(typeof(T));
            if (!ReferenceEquals(provided, item) && provided != null)
                return TryConvert(provided, out value);
        }

        var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        if (item is IConvertible && !target.IsEnum && typeof(IConvertible).IsAssignableFrom(target))
        {
            value = (T)Convert.ChangeType(item, target, CultureInfo.InvariantCulture);
            return true;
        }

        value = default;
        return false;
    }

    #endregion
}
