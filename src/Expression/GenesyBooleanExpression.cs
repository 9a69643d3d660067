using System;
using Genesy.Nodes;

namespace Genesy.Core.Expression
{
	/// <summary>
	/// Base clas for boolean expressions.
	/// </summary>
	public abstract class GenesyBooleanExpression : GenesyBinaryExpression
	{
		#region METHODS

		/// <summary>
		/// Evaluates the expression with a bool result.
		/// </summary>
		protected abstract bool EvaluateBool();

		/// <summary>
		/// Evaluates the expression with content relative to a variable (property or condition).
		/// </summary>
		protected sealed override object EvaluateWork(Type requiredType, GenesyExpressionEvalFlags flags)
		{
			// requiredType and flags are ignored, and the result is always a boxed bool.
			return EvaluateBool();
		}
		#endregion
	}
}
