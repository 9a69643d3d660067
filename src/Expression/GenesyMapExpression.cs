/*
 * Evaluates a map expression: one input value is tested against ordered entries, and the result is
 * the destination of the first matching entry, else the default, else null. Load builds the
 * entries from MapTransform nodes and rewrites shorthand sources into conditions on a variable
 * named value. EvaluateWork publishes the input under that name while the entries are tested.
 */
using System;
using System.Linq;
using Genesy.Nodes;
using ParserNet;

namespace Genesy.Core.Expression;

public sealed class GenesyMapExpression : GenesyExpression
{
	public GenesyMapElement[] Elements;

	public GenesyExpression Default;

	public GenesyExpression Expression;

	protected override object EvaluateWork(Type requiredType, GenesyExpressionEvalFlags flags)
	{
		// The input is evaluated once, outside the block.
		object value = Expression.Evaluate();
		using (GenesyContext.Current.BeginBlock(Owner, GenesyContextBlockFlags.None))
		{
			// Exposes the input as the read-only parameter value inside the block; the rewritten
			// entry sources read this parameter.
			GenesyContext.Current.SetParameterValue("value", null, value, GenesyParameterFlags.ReadOnly, GenesyParameterCreation.CreateAlways);
			GenesyMapElement[] elements = Elements ?? new GenesyMapElement[0];
			foreach (GenesyMapElement element in elements)
			{
				// Sources are tested in order and must evaluate to bool; the first true one wins,
				// and later entries are not evaluated.
				if (element.Source.Evaluate<bool>())
				{
					return element.Destination.Evaluate();
				}
			}
			if (Default != null)
			{
				return Default.Evaluate();
			}
		}
		// Also reached when no entry matches and there is no Default.
		return null;
	}

	public override void Load(DeriveNode node, GenesyParser parser)
	{
		// The recursive calls below keep the node this expression was loaded from.
		_parseNode ??= node;
		foreach (DeriveNode child in node.Children)
		{
			switch ((GenesySymbol)child.SymbolId)
			{
			case GenesySymbol.Expression:
				Expression = parser.ParseExpression(_owner, child);
				continue;
			case GenesySymbol.MapTransform:
			{
				GenesyMapElement element = null;
				bool isDefault = false;
				foreach (DeriveNode item in child.Children)
				{
					if (isDefault)
					{
						Default = parser.ParseExpression(_owner, item);
						continue;
					}
					// MapDefault marks the default keyword; whatever follows it is parsed as
					// Default.
					if (item.SymbolId == (int)GenesySymbol.MapDefault)
					{
						isDefault = true;
						continue;
					}
					if (element == null)
					{
						element = new GenesyMapElement();
						element.Source = parser.ParseExpression(_owner, item);
						// Shorthand sources become conditions: a literal such as 1 turns into
						// value == 1, and a reference turns into a GenesyTypeCheckExpression
						// testing value with Is against it; any other expression is kept as the
						// condition.
						if (element.Source is GenesyLiteralExpression)
						{
							element.Source = new GenesyCompareExpression(new GenesyReferenceExpression("value", GenesyNavigationItemType.Variable), GenesyCompareOperator.Equals, element.Source);
						}
						else if (element.Source is GenesyReferenceExpression)
						{
							element.Source = new GenesyTypeCheckExpression(new GenesyReferenceExpression("value", GenesyNavigationItemType.Variable), GenesyTypeCheckOperator.Is, element.Source);
						}
						continue;
					}
					// The second expression completes the entry and then appends it;
					// element is not reset, so later pairs overwrite this same object.
					element.Destination = parser.ParseExpression(_owner, item);
					Array.Resize(ref Elements, (Elements != null) ? (Elements.Length + 1) : 1);
					Elements[^1] = element;
				}
				continue;
			}
			}
			// Children of any other symbol are searched recursively for nested Expression and
			// MapTransform nodes.
			Load(child, parser);
		}
	}

	public override void Initialize(GenesyElementInitFlags step)
	{
		if (Elements != null)
		{
			foreach (GenesyMapElement element in Elements)
			{
				if (element.Destination != null)
				{
					element.Destination.Initialize(step);
				}
				if (element.Source != null)
				{
					element.Source.Initialize(step);
				}
			}
		}
		if (Expression != null)
		{
			Expression.Initialize(step);
		}
		base.Initialize(step);
	}

	public override void ToString(IndentTextWriter result, string format)
	{
		result.Write("map(");
		Expression.ToString(result, format);
		result.Write(")");
		result.WriteLine().Write('{');
		// Each entry goes on its own indented line, entries are separated by commas, and the
		// default entry comes last.
		result.IndentLevel++;
		// Elements stays null when the map has no pairs.
		for (int i = 0; Elements != null && i < Elements.Length; i++)
		{
			if (i > 0)
			{
				result.Write(", ");
			}
			result.WriteLine();
			Elements[i].ToString(result, format);
		}
		if (Default != null)
		{
			if (Elements != null && Elements.Length != 0)
			{
				result.Write(", ");
			}
			result.WriteLine().Write("default => ");
			Default.ToString(result, format);
		}
		result.IndentLevel--;
		result.WriteLine().Write('}');
	}

	public override bool IsCostant()
	{
		// Constant only when the input, the default and every entry's source and destination are
		// constant.
		if (Default != null && !Default.IsCostant())
		{
			return false;
		}
		if (!Expression.IsCostant())
		{
			return false;
		}
		if (Elements != null)
		{
			return Elements.All((GenesyMapElement a) => a.Destination.IsCostant() && a.Source.IsCostant());
		}
		return true;
	}
}
