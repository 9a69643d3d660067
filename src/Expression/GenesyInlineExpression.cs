/*
 * Embeds an element inside an expression. Initialize attaches the element to a container taken
 * from the owner and marks it inline. EvaluateWork either captures the element with the current
 * environment or runs it at once and returns what it wrote.
 */
using System;
using Genesy.Nodes;
using ParserNet;

namespace Genesy.Core.Expression;

public class GenesyInlineExpression : GenesyExpression
{
	public GenesyElement Element;

	public override void ToString(IndentTextWriter builder, string format)
	{
		builder.Write("inline ");
		Element.ToString(builder, format);
	}

	public override bool IsCostant()
	{
		return false;
	}

	public override void Initialize(GenesyElementInitFlags step)
	{
		if (Element != null)
		{
			if ((Element.Class & GenesyElementClass.NoInline) != 0)
			{
				throw new GenesySemanticException("Element cannot be used inline.", this);
			}
			// The owner becomes the parent when it is a container; otherwise the owner's own
			// parent does.
			GenesyContainer parent = _owner as GenesyContainer;
			if (parent == null)
			{
				parent = _owner.Parent;
			}
			Element.Parent = parent;
			Element.Placement = GenesyElementPlacement.Inline;
			Element.Initialize(step);
		}
		base.Initialize(step);
	}

	protected override object EvaluateWork(Type requiredType, GenesyExpressionEvalFlags flags)
	{
		// Elements of class Inline are not run here: the returned GenesyInlineElement keeps the
		// element, the context node and an environment snapshot.
		if ((Element.Class & GenesyElementClass.Inline) != 0)
		{
			return new GenesyInlineElement
			{
				Element = Element,
				ContextNode = GenesyContext.Current.ContextNode,
				Environment = GenesyContext.Current.CreateSnapshot()
			};
		}
		// Other elements run in a new scope over a snapshot, and the value is the container of a
		// fresh output listener that collects their output.
		using (GenesyContext.Current.BeginBlock(GenesyContext.Current.ContextNode, Element, GenesyContext.Current.CreateSnapshot(), GenesyContextBlockFlags.NewScope))
		{
			GenesyContext.Current.OutputListener = GenesyCore.CreateOutputListener(null, null, null, null, GenesyOutputReason.None);
			Element.Execute();
			return GenesyContext.Current.OutputListener.Container;
		}
	}

	public override void Load(DeriveNode node, GenesyParser parser)
	{
		_parseNode = node;
		foreach (DeriveNode child in node.Children)
		{
			if (child.SymbolId == (int)GenesySymbol.Instruction)
			{
				// Only the first child of an Instruction node is parsed as the element.
				Element = parser.ParseElement(child.Children[0]);
			}
		}
	}
}
