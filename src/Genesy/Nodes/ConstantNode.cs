using System.Globalization;
using Talnovia.ServiceModel;

namespace Genesy.Nodes;

/// <summary>
/// A leaf node that wraps a plain value. Its type is the system type of the value (String,
/// Integer, Real, Boolean, OutCommand) and its name, unless one is given, is that type name.
/// </summary>
public class ConstantNode : ServiceObject, INode, IValueProvider
{
    protected string _name;
    protected INode _parent;
    protected object _value;
    protected NodeType[] _types;

    /// <summary>
    /// Wraps a raw value into a constant node. The engine replaces it with a factory of its own
    /// constant nodes.
    /// </summary>
    public static Func<object, ConstantNode> Create { get; set; } = value => new ConstantNode(value);

    public ConstantNode(object value)
        : this(value, null)
    {
    }

    public ConstantNode(object value, string name)
    {
        _value = value;
        _name = name;
    }

    /// <summary>
    /// The given name, or else the type name of the value, computed on first use.
    /// </summary>
    public string Name
    {
        get
        {
            if (string.IsNullOrEmpty(_name))
                LoadName();

            return _name;
        }
    }

    public INode Parent
    {
        get { return _parent; }
        set
        {
            if (_parent == value)
                return;

            // The types may depend on the parent's scope, so they are computed again.
            _parent = value;
            _types = null;
        }
    }

    /// <summary>
    /// Setting a value drops the computed types, and an automatic name, so that both follow the
    /// new value.
    /// </summary>
    public virtual object Value
    {
        get { return _value; }
        set
        {
            if (_types != null && _types.Length > 0 && _name == _types[0].Name)
                _name = null;

            _value = value;
            _types = null;
        }
    }

    /// <summary>
    /// The types, computed on first use: the system type of the value, then, for a value of a
    /// system type, whatever <see cref="LoadTypes"/> makes of it. Any other value has the .NET
    /// type name as its only type.
    /// </summary>
    public IEnumerable<NodeType> Types()
    {
        if (_types == null)
        {
            _types = [new NodeType { Name = TypeName(_value), Level = 0 }];
            if (SystemTypeName(_value) != null)
                LoadTypes();
        }

        return _types;
    }

    /// <summary>
    /// Completes <c>_types</c>, which holds the system type of the value when this is called.
    /// It is called only for values of a system type.
    /// </summary>
    protected virtual void LoadTypes()
    {
    }

    /// <summary>
    /// Gives the node the type name of its value as name when it has none.
    /// </summary>
    protected void LoadName()
    {
        if (string.IsNullOrEmpty(_name))
            _name = TypeName(_value);
    }

    /// <summary>
    /// A constant node has no children.
    /// </summary>
    public IEnumerable<INode> ChildNodes(string name, string[] types)
    {
        return [];
    }

    public void AppendChild(INode node, NodeParentDisposition parentDisposition)
    {
        throw new NotSupportedException("A constant node cannot have children.");
    }

    /// <summary>
    /// Returns the value as it is.
    /// </summary>
    object IValueProvider.Value(Type requiredType)
    {
        return Value;
    }

    public override string ToString()
    {
        return string.Format(CultureInfo.InvariantCulture, "{0}", Value);
    }

    /// <summary>
    /// The system type name of a value, or else its .NET type name; Null for null.
    /// </summary>
    static string TypeName(object value)
    {
        return SystemTypeName(value) ?? (value == null ? "Null" : value.GetType().Name);
    }

    /// <summary>
    /// The name of the system type of a value: String, Integer, Real, Boolean or OutCommand; null
    /// for any other value.
    /// </summary>
    static string SystemTypeName(object value)
    {
        switch (value)
        {
            case string or char:
                return "String";
            case short or int or long or byte or ushort or uint or ulong or sbyte:
                return "Integer";
            case decimal or float or double:
                return "Real";
            case bool:
                return "Boolean";
            case TextOutCommand:
                return "OutCommand";
            default:
                return null;
        }
    }
}
