using Genesy.Core.Expression;
using Genesy.Nodes;

namespace Genesy.Core;

/// <summary>
/// The name of an element: either a literal (Static) or an expression (Dynamic) that is evaluated
/// to a string in the context where the name is needed.
/// </summary>
public sealed class GenesyIdentifier
{
	/// <summary>
	/// The literal name; null when the name is dynamic.
	/// </summary>
	public string Static { get; set; }

	/// <summary>
	/// The expression that yields the name, written <c>${expr}</c>; null for a literal name.
	/// </summary>
	public GenesyExpression Dynamic { get; set; }

	/// <summary>
	/// Returns the literal name, or evaluates the dynamic expression to a string in the current
	/// context.
	/// </summary>
	public string Evaluate()
	{
		if (Dynamic == null)
			return Static;

		return Dynamic.Evaluate(typeof(string))?.ExtractText();
	}

	/// <summary>
	/// Returns the literal name, or evaluates the dynamic expression to a string with the given
	/// node as context node and the given environment's parameters in scope.
	/// </summary>
	public string Evaluate(INode contextNode, GenesyEnvironment environment)
	{
		if (Dynamic == null)
			return Static;

		using (GenesyContext.Current.BeginBlock(contextNode, null, environment))
			return Evaluate();
	}

	public void Initialize(GenesyElementInitFlags step)
	{
		Dynamic?.Initialize(step);
	}

	/// <summary>
	/// Prints the name as the parser reads it: the literal, or <c>${expr}</c>.
	/// </summary>
	public override string ToString()
	{
		if (Dynamic == null)
			return Static;

		return "${" + Dynamic.ToString() + "}";
	}
}
