/*
 * Equality comparer that treats two nodes as equal when a navigation path, evaluated from each
 * node, reaches values that are equal under object.Equals. NodesDistinct uses it to de-duplicate
 * by a member rather than by the node itself. Hashing evaluates the same path, which keeps Equals
 * and GetHashCode consistent for use in hash-based operators.
 */
using Genesy.Core.Expression;
using Genesy.Nodes;

namespace Genesy.Core;

//---------------------------------------------------------------------------------------
//	GenesyNodeMemberEqualityComparer
//---------------------------------------------------------------------------------------
public sealed class GenesyNodeMemberEqualityComparer : IEqualityComparer<INode>
{
	//-----------------------------------------------------------------------------------
	//	Construct
	public GenesyNodeMemberEqualityComparer(GenesyReferenceExpression expression)
	{
		// A reference that is not a navigation reference is reported through the current execution
		// control; the null control rethrows, so construction then fails.
		Reference = expression.Reference as GenesyNavigationReference;
		if (Reference == null)
			GenesyContext.Current.ExecutionControl.Exception(new GenesyRuntimeException("Expression must contains a navigation reference"));
	}
   
	//-----------------------------------------------------------------------------------
	//	Equals
	public bool Equals(INode x, INode y)
	{
		var lhsValue = Execute(x);
		var rhsValue = Execute(y);
		return object.Equals(lhsValue, rhsValue);
	}
   
	//-----------------------------------------------------------------------------------
	//	GetHashCode
	public int GetHashCode(INode obj)
	{
		object value = Execute(obj);
		// Nodes whose member is missing or null all hash to 0, which matches Equals treating two
		// nulls as equal.
		return value != null ? value.GetHashCode() : 0;
	}
   
	//-----------------------------------------------------------------------------------
	//	Execute
	internal object Execute(INode node)
	{
		// Global lookup is switched off so the path resolves only from the given node; the
		// compared value is the value of the single node reached.
		var member = GenesyNodeQuery.Navigate(node, Reference.Path, null, GenesyNavigationFlags.NoGlobal, default(NodeParentDisposition)).SingleNode();
		return member?.Value.ExtractValue();
	}

	//-----------------------------------------------------------------------------------
	//	Properties
	public GenesyNavigationReference Reference;
}
