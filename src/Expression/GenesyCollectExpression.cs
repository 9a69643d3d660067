/*
 * Searches for nodes of ElementType, starting from the context root or from every node the Target
 * expressions yield. Each start node's collectors are asked in priority order. Found elements that
 * match ElementType are kept, and the rest are cast to it where a cast succeeds. One set of seen
 * nodes is shared by the whole evaluation; it drives Distinct and limits recursion. Load fills the
 * flags, type, targets and arguments from the parse tree, recursing into symbols it does not
 * handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talnovia.ServiceModel;
using ParserNet;
using Genesy.Nodes;

namespace Genesy.Core.Expression
{
	/// <summary>
	/// Collect expression to search elements in the document.
	/// </summary>
	public class GenesyCollectExpression : GenesyExpression
	{
		#region MEMBERS

		/// <summary>
		/// Indicates collect behavior.
		/// </summary>
		public GenesyCollectFlags CollectFlags;

		/// <summary>
		/// The type of the element to collect.
		/// </summary>
		public GenesyReference ElementType;

		/// <summary>
		/// The parent elements of the collect.
		/// </summary>
		public GenesyExpression[] Target;

		/// <summary>
		/// Arguments of the collector.
		/// </summary>
		public GenesyArgument[] Arguments;
		#endregion

		#region METHODS

		public override void Load(DeriveNode node, GenesyParser parser)
		{
			// The recursive calls below keep the node this expression was loaded from.
			_parseNode ??= node;

			foreach (DeriveNode child in node.Children)
			{
				switch ((GenesySymbol)child.SymbolId)
				{
				case GenesySymbol.CollectModifier:
					switch (child.Text)
					{
					case "recursive":
						CollectFlags |= GenesyCollectFlags.Recursive;
						break;

					case "nocache":
						CollectFlags |= GenesyCollectFlags.NoCache;
						break;

					case "distinct":
						CollectFlags |= GenesyCollectFlags.Distinct;
						break;

					default:
						throw new NotSupportedException();
					}
					break;

				case GenesySymbol.ElementReference:
					ElementType = parser.ParseReference(Owner, child, GenesyParseReferenceMode.Auto);
					break;

				case GenesySymbol.CollectOn:
					Target = parser.ParseExpressionList(Owner, child.Children[0]);
					break;

				case GenesySymbol.ArgumentList:
					Arguments = parser.ParseArgumentList(Owner, child);
					break;

				default:
					// An unhandled symbol is searched recursively, so modifiers and clauses nested
					// at any depth are still found.
					Load(child, parser);
					break;
				}
			}
		}

		public override void ToString(IndentTextWriter builder, string format)
		{
			builder.Write("collect ");
			if (IsNoCache)
				builder.Write("nocache ");
			if (IsRecursive)
				builder.Write("recursive ");			
			if (IsDistinct)
				builder.Write("distinct ");
			if (ElementType != null)
				ElementType.ToString(builder, format);

			if (Target != null)
			{
				builder.Write(" on ");
				for (int i = 0; i < Target.Length; i++)
				{
					if (i > 0)
						builder.Write(", ");
					Target[i].ToString(builder, format);
				}
			}

			if (Arguments != null && Arguments.Length > 0)
			{
				builder.Write(" with (");
				for (int i = 0; i < Arguments.Length; i++)
				{
					if (i > 0)
						builder.Write(", ");
					if (Arguments[i].IsReference)
						builder.Write("ref ");
					Arguments[i].Expression.ToString(builder, format);
				}
				builder.Write(")");
			}
		}

		/// <summary>
		/// Arguments are evaluated again on each call, so each visited node, recursion included,
		/// sees freshly evaluated values.
		/// </summary>
		private void Collect(INode node, HashSet<INode> collectedItems, List<INode> result, int level)
		{
			object[] args = null;
			if (Arguments != null)
				args = GenesyCore.LoadArguments(Arguments.Select<GenesyArgument, GenesyExpression>(a => a.Expression).ToArray());

			// Collectors run in ascending Priority order, so a lower value is asked first.
			foreach (IGenesyCollector collector in node.Collectors().OrderBy(a => a.Priority))
			{
				// A null result means the collector contributes nothing. A non-null result is
				// bracketed by BeginCollect and EndCollect, and the finally block runs EndCollect
				// even on an exception or a break.
				GenesyCollectResult found = collector.Collect(ElementType, args, CollectFlags);

				if (found != null)
				{
					collector.BeginCollect();
					try
					{
						if (found.Nodes != null)
						{
							foreach (INode element in found.Nodes)
							{
								// Seen-ness uses GenesyNodeEqualityComparer through the shared
								// set, so equal nodes count as one across all targets and levels.
								bool alreadyCollected = collectedItems.Contains(element);
								if (!alreadyCollected)
									collectedItems.Add(element);

								// Without Distinct, a node found again is added again; for
								// example, a node returned by two collectors appears twice in the
								// result.
								if (!alreadyCollected || !IsDistinct)
								{
									// Verify result type.
									if (GenesyNodeQuery.Match(element, ElementType) == -1)
									{
										GenesyOutputContainer transformed;

										// A non-matching element is added only through its cast
										// outputs, and an element whose cast fails is dropped.
										if (GenesyCore.TryCast(element, element, ElementType, null, null, GenesyCastMode.None, GenesyContext.Current.ContextNode, null, out transformed))
										{
											if (transformed != null)
												foreach (INode transformedNode in transformed.Nodes())
												{
													result.Add(transformedNode);
												}
										}
									}
									else
									{
										result.Add(element);
									}
								}

								// Recursion starts only from a node's first sighting, so a node
								// reached again through a cycle is not expanded a second time.
								if (IsRecursive && !alreadyCollected)
									Collect(element, collectedItems, result, level + 1);
							}
						}

						// A result with Continue false stops the remaining collectors for this
						// node once EndCollect has run.
						if (!found.Continue)
							break;
					}
					finally
					{
						collector.EndCollect();
					}
				}
			}
		}

		protected override object EvaluateWork(Type requiredType, GenesyExpressionEvalFlags flags)
		{
			// The set is created once for all targets, so Distinct and the recursion check apply
			// across every start node.
			HashSet<INode> collectedItems = new HashSet<INode>(GenesyNodeEqualityComparer.Instance);
			List<INode> result = new List<INode>();

			if (Target == null)
			{
				Collect(GenesyContext.Current.RootNode(), collectedItems, result, 0);
			}
			else
			{
				foreach (GenesyExpression expr in this.Target)
				{
					foreach (INode target in GenesyCore.ExtractNodes(expr.Evaluate()))
					{
						Collect(target, collectedItems, result, 0);
					}
				}
			}
			// Returns the list itself, which may be empty.
			return result;
		}

		/// <summary>
		/// Initialize the element, if required by the element.
		/// </summary>
		public override void Initialize(GenesyElementInitFlags step)
		{
			if (ElementType != null)
				ElementType.Initialize(step);
			if (Target != null && Target.Length > 0)
				foreach (GenesyExpression target in Target)
				{
					target.Initialize(step);
				}
			if (Arguments != null)
			{
				foreach (GenesyArgument arg in Arguments)
				{
					arg.Expression.Initialize(step);
				}
			}

			base.Initialize(step);
		}

		public bool IsNoCache
		{
			get
			{
				return (this.CollectFlags & GenesyCollectFlags.NoCache) != 0;
			}
		}

		public bool IsRecursive
		{
			get
			{
				return (this.CollectFlags & GenesyCollectFlags.Recursive) != 0;
			}
		}

		public bool IsDistinct
		{
			get
			{
				return (this.CollectFlags & GenesyCollectFlags.Distinct) != 0;
			}
		}

		public override bool IsCostant()
		{
			// Collection depends on the document at run time, so the expression is never treated
			// as constant.
			return false;
		}
		#endregion
	}
}
