/*
 * Represents a collector definition with an optional 'nocache' modifier, a priority, formal
 * arguments and an element type given after 'of'. Executing it normally only registers it, with an
 * environment snapshot, on the active output node. Its content runs only when the collector itself
 * is the current context element.
 */
using Genesy.Core.Expression;
using Genesy.Nodes;
using ParserNet;
using System;


namespace Genesy.Core;

public class GenesyCollector : GenesyContainer, IGenesyConditionalElement, Nodes.ILanguageElement
{
	public GenesyCollectorModifier Modifiers;

	public GenesyReference ElementType;
	public GenesyFormalArgument[] FormalArguments;

	public bool IsNoCache => (Modifiers & GenesyCollectorModifier.NoCache) != 0;
	public GenesyElementConditionType ConditionType { get; set; }
	public GenesyExpression Condition { get; set; }

	protected override void LoadChildren(DeriveNode node, GenesyParser parser)
	{
		switch ((GenesySymbol)node.SymbolId)
		{
			case GenesySymbol.CollectorModifier:
			{
				switch (node.Text)
				{
					case "nocache":
					{
						Modifiers |= GenesyCollectorModifier.NoCache;
						return;
					}
				}

				throw new NotSupportedException();
			}

			case GenesySymbol.Parameter:
			{
				// The array grows by one for each parameter node, starting from null, so two
				// parameters give a two-element array in parse order.
				Array.Resize(ref FormalArguments, FormalArguments == null ? 1 : FormalArguments.Length + 1);
				FormalArguments[FormalArguments.Length - 1] = parser.ParseElement<GenesyFormalArgument>(this, node);
				return;
			}

			case GenesySymbol.ElementReference:
			{
				ElementType = parser.ParseReference(this, node, GenesyParseReferenceMode.Type);
				return;
			}
		}

		base.LoadChildren(node, parser);
	}

	protected override GenesyExecutionResult ExecuteWork(GenesyExecuteRequest request)
	{
		if (GenesyContext.Current.ContextElement == this)
			return base.ExecuteWork(request);

		if (GenesyContext.Current.ActiveBlock.OutputNode is GenesyElementNode elementNode)
			elementNode.AppendCollector(this, GenesyContext.Current.CreateSnapshot());

		return GenesyExecutionResult.Normal;
	}

	public override GenesyElementClass Class => GenesyElementClass.Structure | GenesyElementClass.Definition | GenesyElementClass.Global | GenesyElementClass.Inline;

	public override void ToString(IndentTextWriter result, string format)
	{
		// Output order is keyword, nocache, priority, arguments, element type, then block, for
		// example 'collector nocache priority hi (a, b) of T' followed by the block.
		result.Write("collector ");

		if (IsNoCache)
			result.Write("nocache ");

		FormatPriority(result);

		if (FormalArguments != null && FormalArguments.Length > 0)
		{
			result.Write('(');

			for (int i = 0; i < FormalArguments.Length; i++)
			{
				if (i > 0)
					result.Write(", ");

				FormalArguments[i].ToString(result, format);
			}

			result.Write(')');
		}

		if (ElementType != null)
		{
			result.Write(" of ");
			ElementType.ToString(result, format);
		}

		FormatBlock(result, format);
	}

	protected internal override void Initialize(GenesyElementInitFlags step)
	{
		// The element type and arguments initialize before the base, which then initializes the
		// content.
		if (ElementType != null)
			ElementType.Initialize(step);

		if (FormalArguments != null)
		{
			foreach (var arg in FormalArguments)
				arg.Initialize(step);
		}

		base.Initialize(step);
	}
}
