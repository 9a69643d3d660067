using System.Globalization;
using Genesy.Core.Expression;
using Genesy.Nodes;

namespace Genesy.Core;

//---------------------------------------------------------------------------------------
//	GenesyNodeMemberComparer
//---------------------------------------------------------------------------------------
/// <summary>
/// Orders nodes by the value of the member that a navigation path reaches from each node: the
/// ordering twin of GenesyNodeMemberEqualityComparer.
/// </summary>
public sealed class GenesyNodeMemberComparer : IComparer<INode>
{
	//-----------------------------------------------------------------------------------
	//	Construct
	public GenesyNodeMemberComparer(GenesyReferenceExpression expression)
	{
		// Only a navigation reference has a path to follow; any other reference kind leaves this
		// null and is reported through the current execution control.
		Reference = expression.Reference as GenesyNavigationReference;
		if (Reference == null)
			GenesyContext.Current.ExecutionControl.Exception(new GenesyRuntimeException("Expression must contains a navigation reference"));
	}

	//-----------------------------------------------------------------------------------
	//	Compare
	public int Compare(INode x, INode y)
	{
		var lhsValue = Execute(x);
		var rhsValue = Execute(y);
		// Nodes that lack the member sort first.
		if (lhsValue == null || rhsValue == null)
			return lhsValue == null ? (rhsValue == null ? 0 : -1) : 1;
		// Values of different kinds cannot be compared directly, so they are ordered by their text.
		if (lhsValue.GetType() != rhsValue.GetType())
			return string.Compare(string.Format(CultureInfo.InvariantCulture, "{0}", lhsValue), string.Format(CultureInfo.InvariantCulture, "{0}", rhsValue), StringComparison.Ordinal);
		return Comparer<object>.Default.Compare(lhsValue, rhsValue);
	}

	//-----------------------------------------------------------------------------------
	//	Execute
	private object Execute(INode node)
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
