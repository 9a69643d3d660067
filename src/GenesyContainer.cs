/*
 * Base for elements holding an ordered list of child elements, which are parsed from the element's
 * nodes, initialized before the container itself and executed in order. It also lets these
 * elements run as node components under a given node and environment. It provides the shared
 * formatting for priorities and content blocks.
 */
using Genesy.Core.Edit;
using Genesy.Core.Expression;
using Genesy.Nodes;
using ParserNet;
using System;

namespace Genesy.Core;

public abstract class GenesyContainer : GenesyElement, INodeComponent, IGenesyNodeValueProvider
{
	public GenesyNodeValueType ValueType { get; set; }

	public GenesyElementCollection Content;
	public int Priority { get; set; }

	protected internal bool _contentChanged;

	protected GenesyContainer()
	{
		Content = new GenesyElementCollection(this);
	}

	public bool Execute(ICompositeNode container, NodeComponentEnvironment environment)
	{
		// The new block inherits the active block's flags, and the method returns true only when
		// execution ends with a Normal result.
		using (GenesyContext.Current.BeginBlock(container, this, (GenesyEnvironment)environment, GenesyContext.Current.ActiveBlock.Flags))
			return Execute(GenesyExecuteRequest.None) == GenesyExecutionResult.Normal;
	}

	protected internal override void Initialize(GenesyElementInitFlags step)
	{
		foreach (var item in Content)
			item.Initialize(step);

		base.Initialize(step);
	}

	protected override void LoadChildren(DeriveNode node, GenesyParser parser)
	{
		switch ((GenesySymbol)node.SymbolId)
		{
			case GenesySymbol.ElementPriority:
			{
				switch (node.Text)
				{
					case "hi":
					{
						// 'hi' and 'low' map to the int extremes and any other text is parsed as
						// an integer, so '5' gives 5 and non-numeric text throws.
						Priority = int.MinValue;
						break;
					}

					case "low":
					{
						Priority = int.MaxValue;
						break;
					}

					default:
					{
						Priority = int.Parse(node.Text);
						break;
					}
				}
				break;
			}

			default:
			{
				// Child nodes that the parser cannot turn into an element are passed to the base
				// loader.
				GenesyElement element = parser.ParseElement(node);

				if (element != null)
					Content.Add(element);
				else
					base.LoadChildren(node, parser);
				break;
			}
		}
	}

	protected void FormatPriority(IndentTextWriter result)
	{
		// Zero prints nothing, the extremes print back as 'hi' and 'low', and 5 prints 'priority
		// (5) '.
		if (Priority != 0)
		{
			result.Write("priority ");

			if (Priority == int.MinValue)
				result.Write("hi");
			else if (Priority == int.MaxValue)
				result.Write("low");
			else
				result.Write('(').Write(Priority).Write(')');
			result.Write(' ');
		}
	}

	public void FormatBlock(IndentTextWriter result, string format, bool fullBlock = false)
	{
		switch (format)
		{
			case "F":
			{
				// Only format 'F' writes the content: no children gives ';', one child goes on an
				// indented line without braces, and more children go inside braces with a blank
				// line before each later Definition child.
				if (Content.Count == 0 && !fullBlock)
				{
					if (format != "H")
						result.Write(';');

					break;
				}

				if (Content.Count == 1 && !fullBlock)
				{
					result.IndentLevel++;
					result.WriteLine();
					Content[0].ToString(result, format);
					result.IndentLevel--;
				}
				else
				{
					result.WriteLine().Write('{');
					result.IndentLevel++;
					result.WriteLine();

					for (int i = 0; i < Content.Count; i++)
					{
						if (i > 0 && (Content[i].Class & GenesyElementClass.Definition) != 0)
							result.WriteLine();

						Content[i].ToString(result, format);

						if (i < Content.Count - 1)
							result.WriteLine();
					}

					result.IndentLevel--;
					result.WriteLine().Write("}");
				}
				break;
			}

			default:
			{
				// Other formats shorten non-empty content to '{ ... }', and format 'H' writes
				// nothing.
				if (format != "H")
				{
					if (Content.Count > 0)
						result.Write("{ ... }");
				}

				break;
			}
		}
	}

	protected override GenesyExecutionResult ExecuteWork(GenesyExecuteRequest request)
	{
		foreach (var item in Content)
		{
			GenesyExecutionResult result = item.Execute(request);

			// The first non-Normal result from a child stops the loop and is returned to the
			// caller.
			if (result != GenesyExecutionResult.Normal)
				return result;
		}

		return GenesyExecutionResult.Normal;
	}
}
