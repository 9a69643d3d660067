using System;
using Genesy.Nodes;
using ParserNet;

namespace Genesy.Core.Expression;

/// <summary>
/// Parenthesised list that can be followed by a navigation applied to the nodes the list yields.
/// </summary>
public sealed class GenesyGroupExpression : GenesyExpressionList
{
	public GenesyReferenceExpression Navigation;

	protected override void LoadChildren(DeriveNode node, GenesyParser parser)
	{
		// An ElementReferenceExpression child is the navigation part; it is parsed with
		// KeepNavigationReference so it stays a reference instead of being evaluated away.
		if (node.SymbolId == (int)GenesySymbol.ElementReferenceExpression)
		{
			Navigation = (GenesyReferenceExpression)parser.ParseExpression(_owner, node, GenesyParseExpressionFlags.KeepNavigationReference);
		}
		else
		{
			base.LoadChildren(node, parser);
		}
	}

	protected override object EvaluateWork(Type requiredType, GenesyExpressionEvalFlags flags)
	{
		// With a navigation the items stay nodes; the required type applies to the navigated result.
		object target = base.EvaluateWork(Navigation != null ? null : requiredType, flags);
		if (Navigation != null)
		{
			// Navigation starts from the list's nodes and excludes global lookup.
			target = GenesyNodeQuery.Navigate(NodeQuery.ToResult(GenesyCore.ExtractNodes(target)), ((GenesyNavigationReference)Navigation.Reference).Path, Navigation.Block, GenesyNavigationFlags.NoGlobal);
		}
		return target;
	}

	public override void Initialize(GenesyElementInitFlags step)
	{
		// Initialize rejects any navigation that is not a navigation reference, so the cast in
		// EvaluateWork relies on it.
		if (Navigation != null && !(Navigation.Reference is GenesyNavigationReference))
		{
			throw new GenesySemanticException("Expression must be a navigation reference.", this);
		}
		base.Initialize(step);
	}

	public override void ToString(IndentTextWriter builder, string format)
	{
		base.ToString(builder, format);
		if (Navigation != null)
		{
			builder.Write("\\");
			Navigation.ToString(builder, format);
		}
	}

	public override bool IsCostant()
	{
		if (!base.IsCostant())
		{
			return false;
		}
		if (Navigation != null && !Navigation.IsCostant())
		{
			return false;
		}
		return true;
	}
}
