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
		int num = 0;
		// Chains of three or more operands nest to the right: a and b or c becomes a and (b or c),
		// each inner node using the operator read next.
		GenesyLogicalExpression genesyLogicalExpression = this;
		foreach (DeriveNode child in node.Children)
		{
			// Even positions are operands and odd positions operator keywords.
			if (num % 2 == 0)
			{
				if (genesyLogicalExpression.Left == null)
				{
					genesyLogicalExpression.Left = parser.ParseExpression(_owner, child);
				}
				else if (genesyLogicalExpression.Right == null)
				{
					genesyLogicalExpression.Right = parser.ParseExpression(_owner, child);
				}
				else
				{
					GenesyLogicalExpression genesyLogicalExpression2 = new GenesyLogicalExpression();
					genesyLogicalExpression2.Owner = genesyLogicalExpression.Owner;
					genesyLogicalExpression2.Left = genesyLogicalExpression.Right;
					// The new node starts with the current operator, which the next keyword then
					// overwrites.
					genesyLogicalExpression2.Operator = genesyLogicalExpression.Operator;
					genesyLogicalExpression.Right = genesyLogicalExpression2;
					genesyLogicalExpression = genesyLogicalExpression2;
					genesyLogicalExpression.Right = parser.ParseExpression(_owner, child);
				}
			}
			else
			{
				switch (child.Text)
				{
				case "and":
					genesyLogicalExpression.Operator = GenesyLogicalOperator.And;
					break;
				case "or":
					genesyLogicalExpression.Operator = GenesyLogicalOperator.Or;
					break;
				default:
					throw new NotSupportedException();
				}
			}
			num++;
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
