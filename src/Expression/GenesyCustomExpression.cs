/*
 * Wraps a delegate as an expression: EvaluateWork passes the required type and flags straight to
 * it, while Load and ToString do nothing, so instances are built in code through the constructor.
 */
using System;
using Genesy.Nodes;
using ParserNet;

namespace Genesy.Core.Expression;

public class GenesyCustomExpression : GenesyExpression
{
	private Func<Type, GenesyExpressionEvalFlags, object> _evaluateFunc;

	public GenesyCustomExpression(Func<Type, GenesyExpressionEvalFlags, object> evaluateFunc)
	{
		_evaluateFunc = evaluateFunc;
	}

	public override void ToString(IndentTextWriter builder, string format)
	{
	}

	public override bool IsCostant()
	{
		return false;
	}

	protected override object EvaluateWork(Type requiredType, GenesyExpressionEvalFlags flags)
	{
		return _evaluateFunc(requiredType, flags);
	}

	public override void Load(DeriveNode node, GenesyParser parser)
	{
	}
}
