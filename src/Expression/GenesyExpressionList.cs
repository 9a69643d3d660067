/*
 * Holds an ordered array of item expressions loaded from ExpressionList parse nodes and evaluates
 * them into an object array of the same length.
 */
using System;
using System.Linq;
using Genesy.Nodes;
using ParserNet;

namespace Genesy.Core.Expression;

/// <summary>
/// Represents a comma separated expression list.
/// </summary>
public class GenesyExpressionList : GenesyExpression
{
	/// <summary>
	/// The list of expression.
	/// </summary>
	public GenesyExpression[] Expressions;

	protected override object EvaluateWork(Type requiredType, GenesyExpressionEvalFlags flags)
	{
		// A list with no items evaluates to an empty array; each item is evaluated in order with
		// the same required type and flags, so all items are converted alike.
		object[] values = new object[(Expressions != null) ? Expressions.Length : 0];
		for (int i = 0; i < values.Length; i++)
		{
			values[i] = Expressions[i].Evaluate(null, requiredType, flags);
		}
		return values;
	}

	public override void Load(DeriveNode node, GenesyParser parser)
	{
		_parseNode = node;
		foreach (DeriveNode child in node.Children)
		{
			LoadChildren(child, parser);
		}
	}

	/// <summary>
	/// Virtual so that GenesyGroupExpression can take its navigation child first and hand every
	/// other child back here.
	/// </summary>
	protected virtual void LoadChildren(DeriveNode node, GenesyParser parser)
	{
		// Only ExpressionList children hold list items; each of its children adds one expression.
		if (node.SymbolId == (int)GenesySymbol.ExpressionList)
		{
			foreach (DeriveNode child in node.Children)
			{
				// The array grows by one per item, keeping source order; Expressions stays null if
				// no item is found.
				Array.Resize(ref Expressions, (Expressions != null) ? (Expressions.Length + 1) : 1);
				Expressions[Expressions.Length - 1] = parser.ParseExpression(_owner, child);
			}
		}
	}

	public override void Initialize(GenesyElementInitFlags step)
	{
		if (Expressions != null)
		{
			foreach (GenesyExpression expression in Expressions)
			{
				expression.Initialize(step);
			}
		}
		base.Initialize(step);
	}

	public override void ToString(IndentTextWriter builder, string format)
	{
		builder.Write("(");
		for (int i = 0; Expressions != null && i < Expressions.Length; i++)
		{
			if (i > 0)
			{
				builder.Write(", ");
			}
			Expressions[i].ToString(builder, format);
		}
		builder.Write(")");
	}

	public override bool IsCostant()
	{
		// An empty list counts as constant; otherwise every item must be constant.
		if (Expressions == null)
		{
			return true;
		}
		return Expressions.All((GenesyExpression a) => a.IsCostant());
	}
}
