using System;
using Genesy.Nodes;
using ParserNet;

namespace Genesy.Core.Expression;

/// <summary>
/// Short-circuit and/or: Right is evaluated only if Left does not already settle the result.
/// </summary>
public sealed class GenesyLogicalExpression : GenesyBooleanExpression
{
	public GenesyLogicalOperator Operator;

	protected override bool EvaluateBool()
	{
		return Operator switch
		{
			GenesyLogicalOperator.And => Left.Evaluate<bool>() && Right.Evaluate<bool>(), 
			GenesyLogicalOperator.Or => Left.Evaluate<bool>() || Right.Evaluate<bool>(), 
			_ => throw new NotSupportedException(), 
		};
	}

	public override void Load(DeriveNode node, GenesyParser parser)
	{
		_parseNode = node;
		int childNo = 0;
		// Chains of three or more operands nest to the left: a and b or c becomes (a and b) or c,
		// each inner node keeping the operator read before the last one.
		GenesyLogicalExpression cur = this;
		GenesyLogicalOperator previousOperator = GenesyLogicalOperator.Unknown;
		foreach (DeriveNode child in node.Children)
		{
			// Even positions are operands and odd positions operator keywords.
			if (childNo % 2 == 0)
			{
				if (cur.Left == null)
				{
					cur.Left = parser.ParseExpression(_owner, child);
				}
				else if (cur.Right == null)
				{
					cur.Right = parser.ParseExpression(_owner, child);
				}
				else
				{
					GenesyLogicalExpression newExp = new GenesyLogicalExpression();
					newExp.Owner = cur.Owner;
					newExp.Left = cur.Left;
					newExp.Right = cur.Right;
					// Both operands so far move into the new left node, with the operator read
					// before the last one.
					newExp.Operator = previousOperator;
					cur.Left = newExp;
					cur.Right = parser.ParseExpression(_owner, child);
				}
			}
			else
			{
				previousOperator = cur.Operator;
				switch (child.Text)
				{
				case "and":
					cur.Operator = GenesyLogicalOperator.And;
					break;
				case "or":
					cur.Operator = GenesyLogicalOperator.Or;
					break;
				default:
					throw new NotSupportedException();
				}
			}
			childNo++;
		}
	}

	public override void ToString(IndentTextWriter builder, string format)
	{
		builder.Write('(');
		Left.ToString(builder, format);
		// The enum name is lowercased to reproduce the "and"/"or" keywords.
		builder.Write(' ').Write(Operator.ToString().ToLower()).Write(' ');
		Right.ToString(builder, format);
		builder.Write(')');
	}
}
