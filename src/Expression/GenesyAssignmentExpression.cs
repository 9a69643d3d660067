/*
 * Evaluates an assignment by computing Right once and then storing it either into the nodes the
 * left reference resolves to or into an existing context parameter named by a plain variable. Load
 * takes the first non-modifier child as Left and a later one as Right. Initialize checks the
 * 'this' case and moves the Dynamic flag onto Right before the base class initializes both sides.
 * ToString writes the text back.
 */
using System;
using System.Collections.Generic;
using System.Extension;
using Talnovia.ServiceModel;
using ParserNet;
using Genesy.Nodes;

namespace Genesy.Core.Expression
{
	/// <summary>
	/// Expression to create variables or (less often) to assign its value.
	/// </summary>
	public sealed class GenesyAssignmentExpression : GenesyBinaryExpression
	{
		/// <summary>
		/// Evaluate the expression.
		/// </summary>
		/// <returns>The assigned value.</returns>
		protected override object EvaluateWork(Type requiredType, GenesyExpressionEvalFlags flags)
		{
			// Left must be a GenesyReferenceExpression; any other left expression fails this cast
			// with InvalidCastException.
			GenesyReference reference = ((GenesyReferenceExpression)Left).Reference;

			// Right is evaluated before the target is examined, so every target node receives the
			// same value object.
			object rightValue = Right.Evaluate();

			GenesyVariableReference vref = reference as GenesyVariableReference;
			GenesyNavigationReference nref = reference as GenesyNavigationReference;
			// Node assignment is chosen for 'this' and for a navigation path that has more than
			// one item or whose first item is not a variable. A one-item path whose item is a
			// variable matches neither branch and ends in NotSupportedException.
			if ((vref != null && vref.Identifier == "this") ||
				(nref != null && (nref.Path.Length > 1 || nref.Path[0].ItemType != GenesyNavigationItemType.Variable)))
			{
				IEnumerable<INode> targetObjects;
				// 'this' writes to the context's ThisValue, taken as a single node.
				if (vref != null && vref.Identifier == "this")
					targetObjects = SingleEnumerable.Create<INode>((INode)GenesyContext.Current.ThisValue);
				else
					targetObjects = reference.ResolveNodes();

				foreach (INode node in targetObjects)
				{
					// If no node resolves, nothing is written, but rightValue is still returned.
					node.Value = rightValue;
				}
			}
			else if (vref != null)
			{
				// A plain variable is written as a context parameter rather than as a node, in
				// OnlyExisting creation mode with UserCall flags.
				GenesyContext.Current.SetParameterValue(
					vref.Identifier,
					null,
					rightValue,
					GenesyParameterFlags.UserCall,
					GenesyParameterCreation.OnlyExisting);
			}
			else
				throw new NotSupportedException();

			return rightValue;
		}

		/// <summary>
		/// Returns the variable name, the identifier of the first path item for a navigation
		/// reference, or null for any other reference.
		/// </summary>
		public string LeftIdentifier()
		{
			GenesyReference reference = ((GenesyReferenceExpression)Left).Reference;
			GenesyVariableReference vref = reference as GenesyVariableReference;
			if (vref != null)
				return vref.Identifier;
			GenesyNavigationReference nref = reference as GenesyNavigationReference;
			if (nref != null)
				return nref.Path[0].Identifier;
			return null;
		}

		/// <summary>
		/// Initialize the element, if required by the element.
		/// </summary>
		public override void Initialize(GenesyElementInitFlags step)
		{
			if (Right is GenesyReferenceExpression)
			{
				GenesyReferenceExpression rightExpr = (GenesyReferenceExpression)Right;
				// Only a right-hand reference that carries a Block is switched to Reference
				// disposition.
				if (rightExpr.Block != null)
				{
					rightExpr.ParentDisposition = NodeParentDisposition.Reference;
				}
			}

			GenesyVariableReference vref = ((GenesyReferenceExpression)Left).Reference as GenesyVariableReference;
			if (vref != null && vref.Identifier == "this")
			{
				// Assigning to 'this' needs an enclosing container other than the document itself.
				// That container's ValueType becomes Node so it can hold the assigned node value.
				GenesyContainer ownerContainer = _owner.FindAncestorContainer<GenesyContainer>();
				if (ownerContainer == null || ownerContainer is GenesyDocument)
					throw new GenesySemanticException("Value assignment expression cannot appear inside 'global' elements.", this);
				ownerContainer.ValueType = GenesyNodeValueType.Node;
			}

			// If VariableDeclaration is a dynamic expression, then the right part must be a dynamic expression as well.
			if (IsDynamic)
			{
				// The Dynamic flag moves from the assignment to Right before base.Initialize runs,
				// so Right is initialized as dynamic.
				this.Flags &= ~GenesyExpressionFlags.Dynamic;
				Right.Flags |= GenesyExpressionFlags.Dynamic;
			}

			base.Initialize(step);
		}
		
		public override void Load(ParserNet.DeriveNode node, GenesyParser parser)
		{
			_parseNode = node;

			foreach (ParserNet.DeriveNode child in node.Children)
			{
				switch (child.SymbolId)
				{
				case (int)GenesySymbol.ExpressionModifier:
					switch (child.Text)
					{
					case "dynamic":
						this.Flags |= GenesyExpressionFlags.Dynamic;
						break;
					case "static":
						this.Flags |= GenesyExpressionFlags.Static;
						break;
					default:
						throw new NotSupportedException();
					}
					break;

				default:
					// The first non-modifier child becomes Left, and each later one overwrites
					// Right.
					if (Left == null)
						Left = parser.ParseExpression(_owner, child);
					else
						Right = parser.ParseExpression(_owner, child);
					break;
				}
			}

		}

		public override void ToString(IndentTextWriter builder, string format)
		{
			Left.ToString(builder, format);
			builder.Write(" = ");
			// Initialize moves the Dynamic flag from the assignment to Right.
			if (IsDynamic || Right.IsDynamic)
				builder.Write("dynamic ");
			Right.ToString(builder, format);
		}
	}
}
