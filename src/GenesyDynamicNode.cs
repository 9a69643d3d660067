/*
 * Adapts a GenesyDefine to INode by handing name, types, value and child lookup to functions named
 * GetValue, SetValue, ChildNodes, Name and Types inside the define's content. Each function is
 * optional and is located once, at construction, then bound to the given environment; a missing
 * one falls back to a default or, for setting the value, to an error.
 */
using Talnovia.ServiceModel;

using Genesy.Nodes;

namespace Genesy.Core;

public class GenesyDynamicNode : ServiceObject, INode
{
    private readonly GenesyDefine _define;
    private readonly IGenesyFunction? _getValue;
    private readonly IGenesyFunction? _setValue;
    private readonly IGenesyFunction? _childNodes;
    private readonly IGenesyFunction? _name;
    private readonly IGenesyFunction? _types;
    private INode? _parent;
    private readonly GenesyEnvironment _environment;

    public GenesyDynamicNode(GenesyDefine define, GenesyEnvironment environment)
    {
        _define = define;
        // The environment must be stored before the lookups below, because FindFunction binds each
        // wrapper to it.
        _environment = environment;

        _getValue = FindFunction("GetValue");
        _setValue = FindFunction("SetValue");
        _childNodes = FindFunction("ChildNodes");
        _name = FindFunction("Name");
        _types = FindFunction("Types");
    }

    private IGenesyFunction FindFunction(string name)
    {
        // Takes the first function whose static identifier equals the name exactly, and returns
        // null when none exists.
        var function = _define.Content.OfType<GenesyFunction>().FirstOrDefault(a => a.Identifier.Static == name);

        if (function == null)
        {
            return null;
        }

        return new GenesyElementNodeFunction
        {
            Element = function,
            Environment = _environment
        };
    }

    /// <summary>
    /// Without a Name function the define's own identifier is used; otherwise the function runs on
    /// every read, with no caching.
    /// </summary>
    public string Name => _name == null ? _define.Identifier.Static : (string)GenesyCore.Execute(_name, null, null);

    public INode Parent
    {
        get => _parent;
        set => _parent = value;
    }

    public IEnumerable<INode> ChildNodes(string name, string[] types)
    {
        if (_childNodes == null)
        {
            return Enumerable.Empty<INode>();
        }

        // The requested name and type list are passed as the two arguments, and whatever the
        // function returns is reduced to nodes.
        return GenesyCore.ExtractNodes(GenesyCore.Execute(_childNodes, null, [name, types]));
    }

    public IEnumerable<NodeType> Types()
    {
        if (_types == null)
        {
            return new[] { new NodeType { Name = Name } };
        }
        
        return GenesyCore
            .Execute(_types, null, null)
            .ExtractList<string>()
            .Select(a => new NodeType() { Name = a });
    }

    public object? Value
    {
        get => _getValue == null ? null : GenesyCore.Execute(_getValue, null, null);
        set
        {
            if (_setValue == null)
            {
                throw new InvalidOperationException("Set value is not defined.");
            }

            GenesyCore.Execute(_setValue, null, [value]);
        }
    }

    public void AppendChild(INode node, NodeParentDisposition parentDisposition)
    {
        throw new NotSupportedException();
    }
}
