/*
 * Represents an alias definition, 'alias [nocache] name = expression', loaded from parse nodes
 * into an identifier, an expression and modifier flags. Executing it does not evaluate the
 * expression. Instead it hands the alias, with a snapshot of the current environment, to the
 * active block's output node. Initialization visits the identifier and the expression before the
 * base element.
 */
using Genesy.Core.Expression;
using Genesy.Nodes;
using ParserNet;
using System;


namespace Genesy.Core;

public sealed class GenesyAlias : GenesyElement, IGenesyNamedElement, Nodes.ILanguageElement
{
	public GenesyIdentifier Identifier;
	public GenesyExpression Expression;

	public GenesyAliasModifier Modifiers;

	public bool IsNoCache => (Modifiers & GenesyAliasModifier.NoCache) != 0;

	protected override void LoadChildren(DeriveNode node, GenesyParser parser)
	{
		switch ((GenesySymbol)node.SymbolId)
		{
			case GenesySymbol.Identifier:
			{
				Identifier = parser.ParseIdentifier(this, node);
				return;
			}
			case GenesySymbol.Expression:
			{
				Expression = parser.ParseExpression(this, node);
				return;
			}
			case GenesySymbol.AliasModifier:
			{
				// Only 'nocache' is accepted; any other modifier text throws
				// NotSupportedException.
				switch (node.Text)
				{
					case "nocache":
					{
						Modifiers |= GenesyAliasModifier.NoCache;
						return;
					}
				}

				throw new NotSupportedException();
			}
		}

		base.LoadChildren(node, parser);
	}

	protected internal override void Initialize(GenesyElementInitFlags step)
	{
		if (Identifier != null)
			Identifier.Initialize(step);

		if (Expression != null)
			Expression.Initialize(step);

		base.Initialize(step);
	}

	protected override GenesyExecutionResult ExecuteWork(GenesyExecuteRequest request)
	{
		// When the output node is not a GenesyElementNode, as inside a plain box where it is
		// cleared, the alias is not recorded anywhere.
		if (GenesyContext.Current.ActiveBlock.OutputNode is GenesyElementNode elementNode)
			elementNode.AppendAlias(this, GenesyContext.Current.CreateSnapshot());

		return GenesyExecutionResult.Normal;
	}

	public override GenesyElementClass Class => GenesyElementClass.Definition | GenesyElementClass.NoInline;

	public override void ToString(IndentTextWriter result, string format)
	{
		result.Write("alias ");

		if (IsNoCache)
			result.Write("nocache ");

		result.Write(Identifier);
		result.Write(" = ");
		Expression.ToString(result, format);

		// Format 'H' leaves out the closing semicolon, giving 'alias x = y' instead of 'alias x =
		// y;'.
		if (format != "H")
			result.Write(';');
	}

	GenesyIdentifier IGenesyNamedElement.Name => Identifier;
}
