/*
 * Evaluates a binary comparison between two operand expressions and returns a bool through the
 * GenesyBooleanExpression base. Load reads the operand and operator children of a parse node.
 * EvaluateBool computes the result, using equality rules for nodes and nulls or IComparable
 * ordering. ToString writes the expression back as parenthesized source text.
 */
using System;
using System.Runtime.CompilerServices;
using Genesy.Nodes;
using ParserNet;

namespace Genesy.Core.Expression;

public sealed class GenesyCompareExpression : GenesyBooleanExpression
{
	/// <summary>
	/// Set by the three-argument constructor or by Load; the parameterless constructor leaves it at
	/// the enum's default value until Load runs.
	/// </summary>
	private GenesyCompareOperator _operator;

	public GenesyCompareOperator Operator => _operator;

	public GenesyCompareExpression()
	{
	}

	public GenesyCompareExpression(GenesyExpression left, GenesyCompareOperator op, GenesyExpression right)
	{
		Right = right;
		Left = left;
		_operator = op;
	}

	protected override bool EvaluateBool()
	{
		object leftValue = Left.Evaluate();
		Type leftType = leftValue?.GetType();
		// Right is asked for Left's runtime type, so the base Evaluate passes its value through
		// GenesyCore.LoadValue with that type before the comparison; when Left is null no type is
		// requested.
		object rightValue = Right.Evaluate(null, leftType, GenesyExpressionEvalFlags.None);
		bool result;
		if (_operator == GenesyCompareOperator.Equals || _operator == GenesyCompareOperator.NotEquals)
		{
			// Two nodes are compared with EqualsToNode, not with object.Equals.
			if (leftValue is INode && rightValue is INode)
			{
				result = ((INode)leftValue).EqualsToNode((INode)rightValue);
			}
			else if (leftValue == null)
			{
				// A null operand equals the other side when GenesyCollectionFunctions.Any reports
				// that side as having no items; this branch also covers both operands being null.
				result = !GenesyCollectionFunctions.Any(rightValue);
			}
			else if (rightValue == null)
			{
				result = !GenesyCollectionFunctions.Any(leftValue);
			}
			else
			{
				result = object.Equals(leftValue, rightValue);
			}
			// NotEquals goes through every equality branch above and then negates the result.
			if (_operator == GenesyCompareOperator.NotEquals)
			{
				result = !result;
			}
			return result;
		}
		IComparable leftComparable = leftValue as IComparable;
		IComparable rightComparable = rightValue as IComparable;
		// Ordering operators need both operands to implement IComparable; each side that does not
		// is reported through ExecutionControl.Exception.
		if (leftComparable == null)
		{
			GenesyContext.Current.ExecutionControl.Exception(new GenesyRuntimeException("Left operand is null or is not comparable."));
		}
		if (rightComparable == null)
		{
			GenesyContext.Current.ExecutionControl.Exception(new GenesyRuntimeException("Right operand is null or is not comparable."));
		}
		// The sign of CompareTo picks the result: 3 compared with 5 gives a negative value, so
		// Less is true and GreaterOrEquals is false.
		return _operator switch
		{
			GenesyCompareOperator.Greater => leftComparable.CompareTo(rightComparable) > 0, 
			GenesyCompareOperator.Less => leftComparable.CompareTo(rightComparable) < 0, 
			GenesyCompareOperator.GreaterOrEquals => leftComparable.CompareTo(rightComparable) >= 0, 
			GenesyCompareOperator.LessOrEquals => leftComparable.CompareTo(rightComparable) <= 0, 
			_ => throw new NotSupportedException(), 
		};
	}

	public override void Load(DeriveNode node, GenesyParser parser)
	{
		_parseNode = node;
		foreach (DeriveNode child in node.Children)
		{
			// The CompareOperator child is the operator token; every other child is an operand, with
			// the first filling Left and the rest filling Right.
			if (child.SymbolId == (int)GenesySymbol.CompareOperator)
			{
				switch (child.Text)
				{
				case "==":
					_operator = GenesyCompareOperator.Equals;
					break;
				case ">":
					_operator = GenesyCompareOperator.Greater;
					break;
				case "<":
					_operator = GenesyCompareOperator.Less;
					break;
				case ">=":
					_operator = GenesyCompareOperator.GreaterOrEquals;
					break;
				case "<=":
					_operator = GenesyCompareOperator.LessOrEquals;
					break;
				case "!=":
					_operator = GenesyCompareOperator.NotEquals;
					break;
				default:
					throw new NotSupportedException();
				}
			}
			else if (Left == null)
			{
				Left = parser.ParseExpression(_owner, child);
			}
			else
			{
				Right = parser.ParseExpression(_owner, child);
			}
		}
	}

	public override void ToString(IndentTextWriter builder, string format)
	{
		builder.Write('(');
		Left.ToString(builder, format);
		builder.Write(' ');
		switch (_operator)
		{
		case GenesyCompareOperator.Equals:
			builder.Write("==");
			break;
		case GenesyCompareOperator.Greater:
			builder.Write(">");
			break;
		case GenesyCompareOperator.Less:
			builder.Write("<");
			break;
		case GenesyCompareOperator.GreaterOrEquals:
			builder.Write(">=");
			break;
		case GenesyCompareOperator.LessOrEquals:
			builder.Write("<=");
			break;
		case GenesyCompareOperator.NotEquals:
			builder.Write("!=");
			break;
		}
		builder.Write(' ');
		Right.ToString(builder, format);
		builder.Write(')');
	}
}
