/*
 * Represents a lambda with formal arguments and a body expression. Load collects the parameters
 * and the body from the parse tree, and Initialize prepares the body and the argument defaults.
 * Each evaluation returns a GenesyLambdaFunction bound to a snapshot of the current context.
 */
using System;
using Genesy.Nodes;
using ParserNet;

namespace Genesy.Core.Expression;

public class GenesyLambdaExpression : GenesyExpression
{
	public GenesyExpression Expression;

	public GenesyFormalArgument[] FormalArguments;

	public GenesyLambdaExpression()
	{
		// Every lambda carries the DebugBreak flag from construction.
		Flags |= GenesyExpressionFlags.DebugBreak;
	}

	public override void Initialize(GenesyElementInitFlags step)
	{
		if (Expression != null)
		{
			Expression.Initialize(step);
		}
		if (FormalArguments != null)
		{
			foreach (GenesyFormalArgument formalArgument in FormalArguments)
			{
				if (formalArgument.DefaultValue != null)
				{
					formalArgument.DefaultValue.Initialize(step);
				}
			}
		}
		base.Initialize(step);
	}

	protected override object EvaluateWork(Type requiredType, GenesyExpressionEvalFlags flags)
	{
		// The body is not run here; the snapshot taken now is passed, together with this
		// expression, into the returned GenesyLambdaFunction.
		return new GenesyLambdaFunction(GenesyContext.Current.CreateSnapshot(), this);
	}

	public override void Load(DeriveNode node, GenesyParser parser)
	{
		// The recursive calls below keep the node this expression was loaded from.
		_parseNode ??= node;
		foreach (DeriveNode child in node.Children)
		{
			switch ((GenesySymbol)child.SymbolId)
			{
			case GenesySymbol.Parameter:
				Array.Resize(ref FormalArguments, (FormalArguments != null) ? FormalArguments.Length + 1 : 1);
				FormalArguments[^1] = parser.ParseElement<GenesyFormalArgument>(_owner, child);
				break;
			case GenesySymbol.Expression:
				Expression = parser.ParseExpression(_owner, child);
				break;
			default:
				// Any other child is searched recursively, so parameters and the body are found at
				// any depth under the node.
				Load(child, parser);
				break;
			}
		}
	}

	public override void ToString(IndentTextWriter builder, string format)
	{
		// Parameters are always written in parentheses, which also hold a typed or default one.
		builder.Write('(');
		if (FormalArguments != null && FormalArguments.Length != 0)
		{
			for (int i = 0; i < FormalArguments.Length; i++)
			{
				if (i > 0)
				{
					builder.Write(", ");
				}
				FormalArguments[i].ToString(builder, format);
			}
		}
		builder.Write(')');
		builder.Write(" => ");
		// Expression must be set before this is called.
		Expression.ToString(builder, format);
	}

	public override bool IsCostant()
	{
		return true;
	}
}
