/*
 * Core script functions for variables, the cache and node inspection, registered by name through
 * GenesyFunctionAttribute. The variable helpers read and write parameters on
 * GenesyContext.Current, the ambient state that many functions here share. The node helpers build
 * small GenericNode trees out of ConstantNode children, such as a NodeTypes node holding one Type
 * child per type with Name and Level. Scripts can then navigate those results like any other node.
 * Sorting and distinct take a navigation expression and pass it to member comparers, which
 * evaluate the path on each node.
 */
using System.Collections;
using Genesy.Core.Expression;
using Genesy.Nodes;

namespace Genesy.Core;

//---------------------------------------------------------------------------------------
//	GenesyCoreFunctions
public static class GenesyCoreFunctions
{
	//-----------------------------------------------------------------------------------
	//	VarDeclare
	[GenesyFunctionAttribute("var.declare")]
	public static void VarDeclare(object names, GenesyReferenceExpression type)
	{
		var nameList = NodeQuery.ExtractList(names);
		// A null or empty name list declares nothing.
		if (nameList == null || nameList.Count == 0)
			return;
		// Each name is reduced to text first, so node values are accepted as names. CreateAlways
		// then makes each one a fresh parameter with a null value, typed by the optional
		// reference.
		foreach (var name in nameList)
			GenesyContext.Current.SetParameterValue(GenesyCore.ExtractText(name, ExtractTextFlags.None), type?.Reference, null, GenesyParameterFlags.None, GenesyParameterCreation.CreateAlways);
	}
   
	//-----------------------------------------------------------------------------------
	//	VarSet
	[GenesyFunctionAttribute("var.set")]
	public static void VarSet(string name, object value)
	{
		// Passes OnlyExisting where VarDeclare passes CreateAlways, and leaves the type null, so
		// assignment is kept apart from declaration.
		GenesyContext.Current.SetParameterValue(name, null, value, GenesyParameterFlags.None, GenesyParameterCreation.OnlyExisting);
	}
	
	//-----------------------------------------------------------------------------------
	//	VarGet
	[GenesyFunctionAttribute("var.get")]
	public static object VarGet(string name)
	{
		return GenesyContext.Current.GetParameterValue(name);
	}
	
	//-----------------------------------------------------------------------------------
	//	CacheClear
	[GenesyFunctionAttribute("cache.clear")]
	public static void CacheClear()
	{
		GenesyContext.Current.InvalidateCache();
	}
	
	//-----------------------------------------------------------------------------------
	//	NodeCreateInstance
	[GenesyFunctionAttribute("node.craeteInatance")]
	public static IEnumerable<INode> NodeCreateInstance(IEnumerable<INode> nodes, INode newParent)
	{
		if (nodes == null)
			return null;
		// Casting to object forces a reference comparison that bypasses any overloaded equality
		// operator. Without a parent, the current this value is used, and it must be an INode or
		// the cast throws.
		if ((object)newParent == null)
			newParent = (INode)GenesyContext.Current.ThisValue;
		// ToArray runs EnsureInstance for every node at once instead of deferring it until
		// enumeration.
		return nodes.Select(a => GenesyCore.EnsureInstance(a, newParent)).ToArray();
	}

	//-----------------------------------------------------------------------------------
	//	NodeParams
	[GenesyFunctionAttribute("node.params")]
	public static INode NodeParams(INode node)
	{
		// Only composite nodes have components to collect parameters from; any other node yields
		// null.
		var compositeNode = node as ICompositeNode;
		if (compositeNode == null)
			return null;
		var result = new GenericNode("NodeParams");
		// Formal arguments from every parametric component are merged and de-duplicated with
		// default equality, so an argument object shared by two components appears only once.
		foreach (var p in compositeNode
			.Components()
			.Select(a => a.Component)
			.OfType<IGenesyParametricElement>()
			.SelectMany(a => a.GetFormalArguments())
			.Distinct()
			.ToArray())
		{
			var parameterNode = new GenericNode("Parameter");
			NodeQuery.AppendChild(parameterNode, new ConstantNode(p.Name, "Name"));
			// The value is looked up by name in the current context, not in the node, so it
			// reflects whatever is bound at call time.
			NodeQuery.AppendChild(parameterNode, new ConstantNode(GenesyContext.Current.GetParameterValue(p.Name), "Value"));
			// The Type child is added only when a type reference exists, so readers of the result
			// must not expect it on every Parameter.
			if (p.Type != null)
				NodeQuery.AppendChild(parameterNode, new ConstantNode(p.Type.ResolveSingleNode(), "Type"));
			NodeQuery.AppendChild(result, parameterNode);
		}
		return result;
	}

	//-----------------------------------------------------------------------------------
	//	NodeTypes
	[GenesyFunctionAttribute("node.types")]
	public static INode NodeTypes(INode node)
	{
		if (node == null)
			return null;
		GenericNode result = new GenericNode("NodeTypes");
		foreach (var nodeType in node.Types())
		{
			var tn = new GenericNode("Type");
			NodeQuery.AppendChild(tn, new ConstantNode(nodeType.Name, "Name"));
			NodeQuery.AppendChild(tn, new ConstantNode(nodeType.Level, "Level"));
			NodeQuery.AppendChild(result, tn);
		}
		result.Parent = node;
		return result;
	}

	//-----------------------------------------------------------------------------------
	//	NodeTypeLevel
	[GenesyFunctionAttribute("node.typeLevel")]
	public static int NodeTypeLevel(INode node, INode typeNode)
	{
		if (node == null || typeNode == null)
			return -1;
		// Types are matched by name only. If the node lists type A at level 0 and B at level 2, a
		// typeNode named B gives 2, and a name not listed gives -1.
		var nameType = node.Types().FirstOrDefault(a => a.Name == typeNode.Name);
		return nameType != null ? nameType.Level : -1;
	}

	//-----------------------------------------------------------------------------------
	//	NodePath
	[GenesyFunctionAttribute("node.path")]
	public static string NodePath(INode node)
	{
		if (node == null)
			return null;
		return NodeQuery.Path(node);
	}
	
	//-----------------------------------------------------------------------------------
	//	NodeRemove
	[GenesyFunctionAttribute("node.removeChild", "removeChild")]
	public static void NodeRemove(INode parentNode, INode childNode)
	{
		// The object casts compare references only, so an overloaded equality operator on the node
		// types cannot affect the null check.
		if ((object)parentNode == null || (object)childNode == null)
			return;
		GenesyNodeExtensions.RemoveChild(parentNode, childNode);
	}

	//-----------------------------------------------------------------------------------
	//	NodesName
	[GenesyFunctionAttribute("nodes.name", "name")]
	public static IEnumerable<string> NodesName(IEnumerable<INode> nodes)
	{
		if (nodes == null)
			return null;
		// Select is lazy, so the names are read only when the result is enumerated.
		return nodes.Select(a => a.Name);
	}
   
	//-----------------------------------------------------------------------------------
	//	NodesValue
	[GenesyFunctionAttribute("nodes.value", "value")]
	public static IEnumerable NodesValue(IEnumerable<INode> nodes)
	{
		if (nodes == null)
			return null;
		return nodes.Select(a => a.Value);
	}

	//-----------------------------------------------------------------------------------
	//	NodesTags
	[GenesyFunctionAttribute("nodes.tags", "_tags")]
	public static INode NodesTags(IEnumerable<INode> nodes)
	{
		if (nodes == null)
			return null;
		GenericNode result = new GenericNode("NodeTags", NodeParentDisposition.Normal);
		// Tags from all nodes are merged, and duplicates are removed with
		// GenesyNodeEqualityComparer before they are appended as children.
		NodeQuery.AppendChild(result, nodes.SelectMany(a => a.Tags()).Distinct(GenesyNodeEqualityComparer.Instance));
		return result;
	}
	
	//-----------------------------------------------------------------------------------
	//	NodesUid
	[GenesyFunctionAttribute("nodes.uid", "uid")]
	public static IEnumerable<string> NodesUid(IEnumerable<INode> nodes)
	{
		if (nodes == null)
			return null;
		return nodes.Select(a => a.Identifier());
	}
	
	//-----------------------------------------------------------------------------------
	//	NodesGroup
	[GenesyFunctionAttribute("nodes.group", "group")]
	public static INode NodeGroup(IEnumerable<INode> nodes)
	{
		// Always returns a group node, which is empty when nodes is null, whereas the neighbouring
		// helpers return null.
		var node = new GenericNode("NodeGroup", NodeParentDisposition.Normal);
		if (nodes != null)
			foreach (var n in nodes)
				NodeQuery.AppendChild(node, n);
		return node;
	}
	
	//-----------------------------------------------------------------------------------
	//	NodeInvoke
	[GenesyFunctionAttribute("nodes.invoke")]
	public static IEnumerable<INode> NodeInvoke(IEnumerable<INode> nodes, object arguments)
	{
		if (nodes == null)
			return null;
		var argumentsList = NodeQuery.ExtractList<object>(arguments);
		// Nodes that are not IInstanciableNode are skipped. Each remaining node receives the same
		// argument list, and ToArray creates all instances right away.
		return nodes.OfType<IInstanciableNode>().Select(a => a.CreateInstance(argumentsList)).ToArray();
	}
   
	//-----------------------------------------------------------------------------------
	//	NodesDistinct
	[GenesyFunctionAttribute("nodes.distinct", "distinct")]
	public static IEnumerable<INode> NodesDistinct(IEnumerable<INode> nodes, GenesyExpression compareExpression)
	{
		if (nodes == null)
			return null;
		// Without a compare expression, whole nodes are compared. Otherwise two nodes count as
		// equal when the member reached by the navigation path has equal values.
		if (compareExpression == null)
			return nodes.Distinct(GenesyNodeEqualityComparer.Instance);
		var navExpression = compareExpression as GenesyReferenceExpression;
		if (navExpression == null)
			throw new ArgumentException("Expected navigation expression", "expression");
		return nodes.Distinct(new GenesyNodeMemberEqualityComparer(navExpression));
	}
   
	//-----------------------------------------------------------------------------------
	//	NodesSort
	[GenesyFunctionAttribute("nodes.sort", "sort")]
	public static IEnumerable<INode> NodesSort(IEnumerable<INode> nodes, GenesyExpression expression, string direction = "asc")
	{
		if (nodes == null)
			return null;
		var navExpression = expression as GenesyReferenceExpression;
		if (navExpression == null)
			throw new ArgumentException("Expected navigation expression", "expression");
		// Direction is matched case-insensitively. Null or empty means ascending, and any word
		// other than asc or desc throws.
		if (String.IsNullOrEmpty(direction) || direction.ToLower() == "asc")
			return nodes.OrderBy(a => a, new GenesyNodeMemberComparer(navExpression));
		if (direction.ToLower() == "desc")
			return nodes.OrderByDescending(a => a, new GenesyNodeMemberComparer(navExpression));
		throw new ArgumentException("Allowed direction ara 'asc' or 'desc'.", "direction");
	}

	//-----------------------------------------------------------------------------------
	//	ValueIsNode
	[GenesyFunctionAttribute("value.isNode", "isNode")]
	public static bool ValueIsNode(object value)
	{
		// ConstantNode instances, such as the Name and Value children built above, hold plain
		// values and are not reported as nodes.
		return value is INode && !(value is ConstantNode);
	}
}
