using System.IO;
using Genesy.Core.Expression;
using Genesy.Nodes;
using ParserNet;

namespace Genesy.Core;

/// <summary>
/// A parameter declaration of a define, function, collector, node reference or lambda, written
/// <c>[ref|params|required|global ]$name[ : Type][ = default]</c>.
/// </summary>
public sealed class GenesyFormalArgument : IGenesyParsable, IGenesyOwned
{
	/// <summary>
	/// The parameter name, without the leading '$'.
	/// </summary>
	public string Name;

	/// <summary>
	/// The declared type; null accepts any value.
	/// </summary>
	public GenesyReference Type;

	/// <summary>
	/// The value used when the caller passes no argument; null when there is none.
	/// </summary>
	public GenesyExpression DefaultValue;

	public GenesyFormalArgumentModifier Modifiers;

	public GenesyElement Owner { get; set; }

	public bool IsRequired => (Modifiers & GenesyFormalArgumentModifier.Required) != 0;

	public bool IsParams => (Modifiers & GenesyFormalArgumentModifier.Params) != 0;

	public bool IsGlobal => (Modifiers & GenesyFormalArgumentModifier.Global) != 0;

	/// <summary>
	/// Reads a Parameter node: its modifiers, its name (a variable or a plain identifier), its
	/// optional type and its optional default value, which are parsed with Owner as owner.
	/// </summary>
	public void Load(DeriveNode node, GenesyParser parser)
	{
		foreach (var child in node.Children)
		{
			switch ((GenesySymbol)child.SymbolId)
			{
				case GenesySymbol.ParameterModifier:
					switch (child.Text)
					{
						case "ref":
							Modifiers |= GenesyFormalArgumentModifier.Reference;
							break;
						case "params":
							Modifiers |= GenesyFormalArgumentModifier.Params;
							break;
						case "required":
							Modifiers |= GenesyFormalArgumentModifier.Required;
							break;
						case "global":
							Modifiers |= GenesyFormalArgumentModifier.Global;
							break;
					}
					break;

				case GenesySymbol.VariableReference:
				case GenesySymbol.Identifier:
					Name = child.Text.TrimStart('$');
					break;

				case GenesySymbol.ElementReference:
					Type = parser.ParseReference(Owner, child, GenesyParseReferenceMode.Type);
					break;

				case GenesySymbol.Expression:
					DefaultValue = parser.ParseExpression(Owner, child);
					break;
			}
		}
	}

	public void Initialize(GenesyElementInitFlags step)
	{
		Type?.Initialize(step);
		DefaultValue?.Initialize(step);
	}

	public void ToString(IndentTextWriter result, string format)
	{
		if ((Modifiers & GenesyFormalArgumentModifier.Reference) != 0)
			result.Write("ref ");
		if (IsParams)
			result.Write("params ");
		if (IsRequired)
			result.Write("required ");
		if (IsGlobal)
			result.Write("global ");

		result.Write('$').Write(Name);

		if (Type != null)
		{
			result.Write(" : ");
			Type.ToString(result, format);
		}

		if (DefaultValue != null)
		{
			result.Write(" = ");
			DefaultValue.ToString(result, format);
		}
	}

	public override string ToString()
	{
		using StringWriter stringWriter = new StringWriter();
		ToString(new IndentTextWriter(stringWriter), "");
		return stringWriter.ToString();
	}
}
