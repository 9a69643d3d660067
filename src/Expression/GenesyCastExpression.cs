/*
 * Evaluates a cast in one of three ways chosen by Mode. A base cast re-applies, once, the
 * transform that a variable's parameter was built from. A test checks that every node of Target
 * has a transform to TargetType. Any other cast converts each node and concatenates the outputs.
 * Load fills the fields from the parse tree and nests a new inner cast when a further cast
 * operator follows. Initialize enforces the base-cast rules and then initializes each sub-element.
 * ToString rebuilds the source text from Mode.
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
	/// Expression that represent a cast transformation.
	/// </summary>
	public sealed class GenesyCastExpression : GenesyExpression
	{
		#region MEMBERS

		/// <summary>
		/// The name of the cast expression.
		/// </summary>
		public GenesyExpression Target;

		/// <summary>
		/// The target type of the the cast.
		/// </summary>
		public GenesySimpleReference TargetType;

		/// <summary>
		/// The target type block (if set, instead of referencing a type, a block
		/// is directly parsed).
		/// </summary>
		public GenesyBlock TargetTypeBlock;

		/// <summary>
		/// Specify the element that expresses how cast.
		/// </summary>
		public GenesyReference ByElement;

		/// <summary>
		/// When set, its evaluated string is passed as the attribute argument to each transform,
		/// test or cast call.
		/// </summary>
		public GenesyIdentifier UseIdentifier;

		/// <summary>
		/// Set from the operator text in Load; the Base bit is ORed in by a base reference.
		/// </summary>
		public GenesyCastMode Mode;

		public GenesyIdentifier ThroughIdentifier;
		#endregion

		#region METHODS	

		/// <summary>
		/// Evaluate the expression.
		/// </summary>
		/// <returns>The evaluated expression.</returns>
		protected override object EvaluateWork(Type requiredType, GenesyExpressionEvalFlags flags)
		{
			// Stays null unless a use clause is present.
			string attribute = null;

			if (ThroughIdentifier != null)
			{
				throw new NotImplementedException("Cast Through is not implemented.");
			}
			
			if (UseIdentifier != null)
			{
				attribute = UseIdentifier.Evaluate();
			}

			GenesyEnvironment snapshot = null;

			// A context snapshot is taken only when an inline type block is present; otherwise
			// null is passed to the transform calls.
			if (TargetTypeBlock != null)
			{
				snapshot = GenesyContext.Current.CreateSnapshot();
			}

			if ((Mode & GenesyCastMode.Base) != 0)
			{
				// We need to start form any base cast.
				GenesyVariableReference variableReference = (GenesyVariableReference)((GenesyReferenceExpression)this.Target).Reference;
				string identifier = variableReference.Identifier;
				GenesyParameter parameter = GenesyContext.Current.GetParameter(identifier);
				// The parameter's BaseElement must be a transform; any other base element gets an
				// ArgumentException reported through ExecutionControl.
				GenesyTransform transform = parameter.BaseElement as GenesyTransform;

				if (transform == null)
					GenesyContext.Current.ExecutionControl.Exception(new ArgumentException(String.Format("'${0}' is not a valid source for a base transform.", identifier)));

				// The base cast works on a single node taken from the variable's current value.
				INode source = GenesyCore.ExtractSingleNode(parameter.Value);
				GenesyReference targetReference = transform.Target;

				// A simple-name target is rebuilt as a SimpleType reference with the same
				// identifier and arguments. A simple name that is not a GenesySimpleReference
				// throws NotImplementedException.
				if (targetReference.IsSimpleName)
				{
					GenesySimpleReference simpleReference = targetReference as GenesySimpleReference;
					if (simpleReference == null)
						throw new NotImplementedException();
					targetReference = new GenesySimpleReference(GenesyReferenceType.SimpleType, simpleReference.Identifier, simpleReference.Arguments);
				}

				// Apply the transform once!
				
				GenesyOutputContainer output = GenesyCore.Transform(
						source,
						source,
						targetReference,
						snapshot,
						TargetTypeBlock,
						new GenesyTransform[] { transform },
						attribute,
						GenesyTransformFlags.Explicit
						);

				// Only the output container's Content is returned.
				return output.Content;
			}
			else
			{
				GenesyReference types = TargetType.ResolveIdentifiers();
				// The Target value is flattened into a node array so each node is cast on its own.
				INode[] nodes = GenesyCore.ExtractNodes(Target.Evaluate()).ToArray();
				// ByElement is resolved once and then used as the source for every node; without
				// it, each node is its own source.
				INode byElement = ByElement == null ? null : ByElement.ResolveSingleNode();

				if ((Mode & GenesyCastMode.Test) != 0)
				{
					// Test mode returns false at the first node with no transform. It returns true
					// only when there is at least one node and every node passes, so an empty
					// Target gives false.
					for (int i = 0; i < nodes.Length; i++)
					{
						if (GenesyCore.FindBestTransform(
								nodes[i],
								byElement == null ? nodes[i] : byElement,
								types,
								null,
								snapshot,
								null,
								attribute,
								GenesyTransformFlags.Explicit) == null)
							return false;
					}
					return nodes.Length > 0;
				}
				else
				{
					// Outputs are concatenated lazily, and a null output from Cast is skipped.
					// Explicit is added to the mode for each cast.
					IEnumerable<object> result = Enumerable.Empty<object>();
					for (int i = 0; i < nodes.Length; i++)
					{
						GenesyOutputContainer transformed = GenesyCore.Cast(
							nodes[i],
							byElement == null ? nodes[i] : byElement,
							types,
							snapshot,
							TargetTypeBlock,
							Mode | GenesyCastMode.Explicit,
							null,
							attribute);

						if (transformed != null)
							result = result.Concat(transformed.ToEnumerable<object>());
					}

					return result.NullOneOrMany();
				}
			}
		}

		/// <summary>
		/// Parse the node
		/// </summary>
		public override void Load(DeriveNode node, GenesyParser parser)
		{
			// Counts every child, including modifiers, so it gives each child's position in the
			// parse node.
			int childIndex = 0;

			_parseNode = node;

			foreach (DeriveNode child in node.Children)
			{
				switch ((GenesySymbol)child.SymbolId)
				{					
				case GenesySymbol.CastBy:
					ByElement = parser.ParseReference(Owner, child.Children[0], GenesyParseReferenceMode.Auto);
					break;

				case GenesySymbol.CastUse:
					UseIdentifier = parser.ParseIdentifier(Owner, child.Children[0]);
					break;

                case GenesySymbol.CastThrough:
					ThroughIdentifier = parser.ParseIdentifier(Owner, child.Children[0].Children[0]);
					break;

				case GenesySymbol.CastOperator:
					// An operator found after the third child wraps the cast built so far (Target,
					// Mode and TargetType) as the new Target. For example, a : T1 : T2 has
					// children a(0) :(1) T1(2) :(3), so at index 3 the cast of a to T1 becomes the
					// target of the cast to T2.
					if (childIndex > 2)
					{
						// If we have more operators, we need to recreate the expression tree.
						GenesyCastExpression inner = new GenesyCastExpression();
						inner.Owner = Owner;

						inner.Target = this.Target;
						inner.Mode = this.Mode;
						inner.TargetType = this.TargetType;
						this.Target = inner;
					}
						
					switch (child.Text)
					{
					case ":":
						Mode = GenesyCastMode.Transform;
						break;
					case "::":
						Mode = GenesyCastMode.Both;
						break;
					case ":?":
						Mode = GenesyCastMode.Optional | GenesyCastMode.Transform;
						break;
					case "?":
						Mode = GenesyCastMode.Test | GenesyCastMode.Transform;
						break;
					default:
						throw new NotSupportedException();
					}
					break;

                case GenesySymbol.BaseReference:
                    // ORs Base into the mode that a preceding operator already set. An operator
                    // read after this point would replace the mode and drop Base.
                    Mode = Mode | GenesyCastMode.Base;
                    break;

				case GenesySymbol.PrimaryExpression:
					Target = parser.ParseExpression(Owner, child);
					break;
				case GenesySymbol.TypeName:
					TargetType = parser.ParseElement<GenesySimpleReference>(Owner, child);
					break;
				case GenesySymbol.Block:
					TargetTypeBlock = parser.ParseElement<GenesyBlock>(Owner, child);
					// Links the inline type block back to this expression.
					TargetTypeBlock.OwnerExpression = this;
					
					break;
				}

				childIndex++;
			}
		}

		/// <summary>
		/// Initialize the element, if required by the element.
		/// </summary>
		public override void Initialize(GenesyElementInitFlags step)
		{
			// A base cast cannot have a by clause, and its source must be a plain variable
			// reference.
			if ((this.Mode & GenesyCastMode.Base) != 0)
			{
				if (ByElement != null)
					throw new GenesySemanticException("Source specification is not allowed with base cast.", this);
				if (!(this.Target is GenesyReferenceExpression && ((GenesyReferenceExpression)this.Target).Reference is GenesyVariableReference))
					throw new GenesySemanticException("Base cast require a variable source.", this);
			}

			if (Target != null)
				Target.Initialize(step);
			if (ByElement != null)
				ByElement.Initialize(step);
			if (TargetType != null)
			{
                // AllowCache is added only when the type identifier has no Dynamic part.
                if (TargetType.Identifier.Dynamic == null)
                    TargetType.Flags = TargetType.Flags | (GenesyReferenceFlags.AllowCache);
				TargetType.Initialize(step);
			}
			if (TargetTypeBlock != null)
				TargetTypeBlock.Initialize(step);
			if (UseIdentifier != null)
				UseIdentifier.Initialize(step);
			if (ThroughIdentifier != null)
				ThroughIdentifier.Initialize(step);

			base.Initialize(step);
		}

		public override void ToString(IndentTextWriter builder, string format)
		{
			Target.ToString(builder, format);
			// The match is on exact Mode values without the Base flag (written below as "base"), so
			// combinations not listed write no operator.
			switch (Mode & ~GenesyCastMode.Base)
			{
			case GenesyCastMode.Transform:
				builder.Write(":");
				break;
			case GenesyCastMode.Transform | GenesyCastMode.Test:
				builder.Write("?");
				break;
			case GenesyCastMode.Both:
				builder.Write("::");
				break;
			case GenesyCastMode.Optional | GenesyCastMode.Transform:
				builder.Write(":?");
				break;

			case GenesyCastMode.Test:
			case GenesyCastMode.ChildElement | GenesyCastMode.Test:
				// As test is not allowed at the beginning of the expression, it means it
				// has been generated as Child Test.
				// We do nothing as the element is implied in the previous output.
				break;
			}
			
			// A base cast writes the keyword base in place of a type name.
			if ((Mode & GenesyCastMode.Base) != 0)
				builder.Write("base");
			else
				builder.Write(TargetType);
			if (TargetTypeBlock != null)
				TargetTypeBlock.FormatBlock(builder, format, true);

			if (ByElement != null)
			{
				builder.Write(" by ");
				ByElement.ToString(builder, format);
			}
			else if (ThroughIdentifier != null)
			{
				builder.Write(" through ");
				builder.Write(ThroughIdentifier);
			}
			
			if (UseIdentifier != null)
			{
				builder.Write(" use ");
				builder.Write(UseIdentifier);
			}

		}

		/// <summary>
		/// Constant only when ByElement, Target, TargetType and TargetTypeBlock, where present, are
		/// all constant; the use and through identifiers are not checked.
		/// </summary>
		public override bool IsCostant()
		{
			if (ByElement != null && !ByElement.IsCostant())
				return false;
			if (!Target.IsCostant())
				return false;
			if (TargetType != null && !TargetType.IsCostant())
				return false;
			if (TargetTypeBlock != null && !TargetTypeBlock.IsCostant())
				return false;
			return true;
		}
		#endregion
	}
}
