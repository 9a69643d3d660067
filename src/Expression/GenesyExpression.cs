using System;
using System.Diagnostics;
using System.IO;
using Genesy.Nodes;
using ParserNet;

namespace Genesy.Core.Expression;

/// <summary>
/// Base of every expression node; Evaluate wraps EvaluateWork with status checks, tracing,
/// dynamic/static handling and value conversion.
/// </summary>
public abstract class GenesyExpression : IGenesyParsable, IGenesyOwned, ILanguageElement
{
	public GenesyExpressionFlags Flags;

	protected bool _isInit;

	protected GenesyElement _owner;

	protected DeriveNode _parseNode;

	public DeriveNode ParseNode => _parseNode;

	string ILanguageElement.LanguageName => "Genesy";

	public virtual void Initialize(GenesyElementInitFlags step)
	{
		_isInit = true;
	}

	public sealed override string ToString()
	{
		using StringWriter stringWriter = new StringWriter();
		ToString(new IndentTextWriter(stringWriter), "");
		return stringWriter.ToString();
	}

	public GenesyElement Owner
	{
		get
		{
			return _owner;
		}
		set
		{
			_owner = value;
		}
	}

	[DebuggerStepThrough]
	public object Evaluate()
	{
		return Evaluate(null, null, GenesyExpressionEvalFlags.None);
	}

	public T Evaluate<T>()
	{
		object value = Evaluate(null, typeof(T), GenesyExpressionEvalFlags.None);
		if (!(value is T))
		{
			GenesyContext.Current.ExecutionControl.Exception(new GenesyRuntimeException($"Expression cannot be evaluated as '{typeof(T).FullName}'."));
		}
		return (T)value;
	}

	public object Evaluate(GenesyReference requireType)
	{
		return Evaluate(requireType, null, GenesyExpressionEvalFlags.None);
	}

	public object Evaluate(Type requiredSystemType)
	{
		return Evaluate(null, requiredSystemType, GenesyExpressionEvalFlags.None);
	}

	public object Evaluate(GenesyReference requireType, Type requiredSystemType, GenesyExpressionEvalFlags flags)
	{
		// Any execution status other than Executing stops evaluation, and null is returned without
		// running the node.
		if (GenesyContext.Current.ExecutionControl.ExecutionStatus != GenesyExecutionStatus.Executing)
		{
			return null;
		}
		// Asking for GenesyExpression (or the expression's own subclass, as var.declare's
		// GenesyReferenceExpression) yields the node itself, so callers can take an expression
		// unevaluated.
		if (requiredSystemType != null && typeof(GenesyExpression).IsAssignableFrom(requiredSystemType) && requiredSystemType.IsInstanceOfType(this))
		{
			return this;
		}
		// Mode None takes the fast path without stats, active-expression tracking or the
		// Pre/PostEvaluate hooks.
		if (GenesyContext.Current.ExecutionControl.ExecutionMode == GenesyExecutionMode.None)
		{
			return EvaluateBody(requireType, requiredSystemType, flags);
		}
		GenesyExpression activeExpression = GenesyContext.Current.ActiveExpression;
		try
		{
			GenesyContext.Current.Stats.ExpressionCount++;
			GenesyContext.Current.ActiveExpression = this;
			GenesyContext.Current.ExecutionControl.PreEvaluate(this);
			object result = EvaluateBody(requireType, requiredSystemType, flags);
			GenesyContext.Current.ExecutionControl.PostEvaluate(this, result);
			return result;
		}
		catch (Exception ex)
		{
			GenesyContext.Current.ExecutionControl.Exception(ex);
			// After the exception is reported, false is returned instead of null.
			return false;
		}
		finally
		{
			// Restores the previous active expression so nested evaluations unwind correctly.
			GenesyContext.Current.ActiveExpression = activeExpression;
		}
	}

	private object EvaluateBody(GenesyReference requireType, Type requiredSystemType, GenesyExpressionEvalFlags flags)
	{
		object result;
		// Dynamic expressions return a deferred value unless NoDynamic is set;
		// DynamicKeepEnvironment also captures scope and context node for later evaluation.
		if (IsDynamic && (flags & GenesyExpressionEvalFlags.NoDynamic) == 0)
		{
			GenesyDynamicValue dynamicValue = new GenesyDynamicValue
			{
				Expression = this,
				Type = requireType
			};
			if ((flags & GenesyExpressionEvalFlags.DynamicKeepEnvironment) != 0)
			{
				dynamicValue.Environment = GenesyContext.Current.CreateSnapshot();
				dynamicValue.ContextNode = GenesyContext.Current.ContextNode;
			}
			result = dynamicValue;
		}
		else
		{
			// Static expressions are evaluated through the context, unless NoStatic forces direct
			// evaluation.
			result = ((!IsStatic || (flags & GenesyExpressionEvalFlags.NoStatic) != 0) ? EvaluateWork(requiredSystemType, flags) : GenesyContext.Current.EvaluateStaticExpression(this));
			if (requireType != null || requiredSystemType != null)
			{
				result = GenesyCore.LoadValue(result, requireType, null, requiredSystemType, GenesyContext.Current.ContextNode);
			}
			else
			{
				result = GenesyCore.ExtractValue(result);
			}
		}
		return result;
	}

	public bool IsDynamic => (Flags & GenesyExpressionFlags.Dynamic) != 0;

	public bool IsStatic => (Flags & GenesyExpressionFlags.Static) != 0;

	/// <summary>
	/// Equality and hashing compare the printed source, so two nodes with identical text count as
	/// equal.
	/// </summary>
	public override bool Equals(object obj)
	{
		return obj != null && ToString().Equals(obj.ToString());
	}

	public override int GetHashCode()
	{
		return ToString().GetHashCode();
	}

	/// <summary>
	/// Converts this expression to string.
	/// </summary>
	/// <param name="builder">The output variable.</param>
	/// <param name="format">If not null specifies the format to use.</param>
	public abstract void ToString(IndentTextWriter builder, string format);

	/// <summary>
	/// Gets a value which indicates that this expression always evaluates the same, whatever executes.
	/// </summary>
	/// <returns>True if the execution of this expression is treated as static.</returns>
	public abstract bool IsCostant();

	/// <summary>
	/// Executes the computation of this expression.
	/// </summary>
	/// <returns>The result of this expression.</returns>
	protected abstract object EvaluateWork(Type requiredType, GenesyExpressionEvalFlags flags);

	/// <summary>
	/// Loads this element from a node.
	/// </summary>
	/// <param name="node">The node.</param>
	/// <param name="parser">The parser to load the expression.</param>
	public abstract void Load(DeriveNode node, GenesyParser parser);
}
