/*
 * Collects filters, functions or transforms with a given name from one or more nodes. Load fills
 * the kind, the name identifier and an optional target expression from the parse node.
 * EvaluateWork evaluates the name, picks the nodes and looks each one up. ToString writes the
 * reference back as source text.
 */
using System;
using System.Collections.Generic;
using System.Extension;
using Genesy.Nodes;
using ParserNet;

namespace Genesy.Core.Expression;

public class GenesyContentReferenceExpression : GenesyExpression
{
	/// <summary>
	/// Selects which lookup EvaluateWork runs on each node.
	/// </summary>
	public GenesyContentReferenceType Type;

	public GenesyExpression Target;

	public GenesyIdentifier Identifier;

	public override void ToString(IndentTextWriter builder, string format)
	{
		builder.Write("reference ");
		switch (Type)
		{
		case GenesyContentReferenceType.Filter:
			builder.Write("filter");
			break;
		case GenesyContentReferenceType.Function:
			builder.Write("function");
			break;
		case GenesyContentReferenceType.Transform:
			builder.Write("transform");
			break;
		}
		builder.Write(" ").Write(Identifier);
		if (Target != null)
		{
			builder.Write(" on ");
			Target.ToString(builder, format);
		}
	}

	/// <summary>
	/// EvaluateWork reads the current context node or the Target value on each call, so the result
	/// is not fixed.
	/// </summary>
	public override bool IsCostant()
	{
		return false;
	}

	public override void Initialize(GenesyElementInitFlags step)
	{
		if (Identifier != null)
		{
			Identifier.Initialize(step);
		}
		if (Target != null)
		{
			Target.Initialize(step);
		}
		base.Initialize(step);
	}

	protected override object EvaluateWork(Type requiredType, GenesyExpressionEvalFlags flags)
	{
		IEnumerable<INode> nodes;
		// Without a Target, only the current context node is searched.
		if (Target == null)
		{
			nodes = SingleEnumerable.Create<INode>(GenesyContext.Current.ContextNode);
		}
		else
		{
			nodes = GenesyCore.ExtractNodes(Target.Evaluate());
		}
		// One entry is kept for each node lookup that GenesyCore.AddNotNull accepts; the list is
		// returned even when it is empty.
		List<object> result = new List<object>();
		string name = Identifier.Evaluate();
		foreach (INode node in nodes)
		{
			switch (Type)
			{
			case GenesyContentReferenceType.Transform:
				GenesyCore.AddNotNull(result, node.GetTransform(name));
				break;
			case GenesyContentReferenceType.Filter:
				GenesyCore.AddNotNull(result, node.GetFilter(name));
				break;
			case GenesyContentReferenceType.Function:
				GenesyCore.AddNotNull(result, node.GetFunction(name));
				break;
			}
		}
		return result;
	}

	public override void Load(DeriveNode node, GenesyParser parser)
	{
		_parseNode = node;
		foreach (DeriveNode child in node.Children)
		{
			GenesySymbol symbolId = (GenesySymbol)child.SymbolId;
			switch (symbolId)
			{
			case GenesySymbol.Expression:
				Target = parser.ParseExpression(_owner, child);
				// continue skips the Identifier check below, because an Expression child is only
				// the target.
				continue;
			case GenesySymbol.ContentReferenceType:
				switch (child.Text)
				{
				case "filter":
					Type = GenesyContentReferenceType.Filter;
					break;
				case "func":
					Type = GenesyContentReferenceType.Function;
					break;
				case "transform":
					Type = GenesyContentReferenceType.Transform;
					break;
				default:
					throw new NotSupportedException();
				}
				break;
			}
			if (symbolId == GenesySymbol.Identifier)
			{
				Identifier = parser.ParseIdentifier(_owner, child);
			}
		}
	}
}
