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
		// The equality twin follows the path to the member value and reports an expression
		// that holds no navigation reference.
		Member = new GenesyNodeMemberEqualityComparer(expression);
	}

	//-----------------------------------------------------------------------------------
	//	Compare
	public int Compare(INode x, INode y)
	{
		var lhsValue = Member.Execute(x);
		var rhsValue = Member.Execute(y);
		// Nodes that lack the member sort first.
		if (lhsValue == null || rhsValue == null)
			return lhsValue == null ? (rhsValue == null ? 0 : -1) : 1;
		// Values of different kinds cannot be compared directly, so they are ordered by their text.
		if (lhsValue.GetType() != rhsValue.GetType())
			return string.Compare(string.Format(CultureInfo.InvariantCulture, "{0}", lhsValue), string.Format(CultureInfo.InvariantCulture, "{0}", rhsValue), StringComparison.Ordinal);
		return Comparer<object>.Default.Compare(lhsValue, rhsValue);
	}

	//-----------------------------------------------------------------------------------
	//	Properties
	public GenesyNodeMemberEqualityComparer Member;
}
