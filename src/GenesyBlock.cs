/*
 * Represents a block of content that may have an owning element and may be marked 'const', which
 * is what IsCostant reports. It is formatted with the container's block formatting and has no
 * keyword of its own.
 */
using Genesy.Core.Expression;
using Genesy.Nodes;
using ParserNet;
using System;

namespace Genesy.Core;

public sealed class GenesyBlock : GenesyComponentElement, IGenesyOwned
{
	private GenesyElement _owner;
	public GenesyExpression OwnerExpression;
	public GenesyBlockModifier Modifiers;

	public GenesyElement Owner
	{
		get { return _owner; }
		set { _owner = value; }
	}

	public override GenesyElementClass Class => GenesyElementClass.Block;

	public bool IsConst => (Modifiers & GenesyBlockModifier.Const) != 0;

	protected internal override void Initialize(GenesyElementInitFlags step)
	{
		// Parent is taken from the owner before base initialization, so base initialization
		// already sees the owner's parent.
		if (_owner != null)
			Parent = _owner.Parent;

		base.Initialize(step);
	}

	protected override void LoadChildren(DeriveNode node, GenesyParser parser)
	{
		switch ((GenesySymbol)node.SymbolId)
		{
			case GenesySymbol.BlockModifier:
			{
				switch (node.Text)
				{
					case "const":
					{
						Modifiers |= GenesyBlockModifier.Const;
						return;
					}
				}

				// Any modifier other than 'const' throws NotSupportedException.
				throw new NotSupportedException();
			}
		}

		base.LoadChildren(node, parser);
	}

	public override void ToString(IndentTextWriter result, string format)
	{
		FormatBlock(result, format);
	}

	public override bool IsCostant()
	{
		return IsConst;
	}
}
