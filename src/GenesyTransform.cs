/*
 * Models a transform element: a container whose target, optional by-reference or
 * through-identifier, use-identifier, name and modifier keywords come from the parse tree and are
 * printed back by ToString. Initialize may make a direct transform inside a global define two-way.
 * For a two-way transform it also appends a generated variable and a nested one-way transform to
 * its own content before initializing its parts. At execution the transform runs its body only
 * when it is itself the context element; otherwise it hands itself, with a snapshot of the current
 * context, to the active block's output node.
 */
using Genesy.Core.Expression;
using Genesy.Nodes;
using ParserNet;

namespace Genesy.Core
{
    public sealed class GenesyTransform : GenesyContainer, IGenesyElementExtension, IGenesyConditionalElement, ILanguageElement
    {
        /// <summary>
        /// After Initialize, the target allows caching unless nocache was given.
        /// </summary>
        public GenesyReference Target;
        /// <summary>
        /// ByElement and ThroughIdentifier are alternatives in ToString: by is printed if both are
        /// set, and either one switches the printed form from a block to a statement.
        /// </summary>
        public GenesyReference ByElement;
        public GenesyIdentifier ThroughIdentifier;
        public GenesyIdentifier Identifier;
        public GenesyIdentifier UseIdentifier;
        /// <summary>
        /// Bit flags OR-ed together from parsed keywords and from Initialize; the Is* properties
        /// each test one bit.
        /// </summary>
        public GenesyTransformModifier Modifiers;

#region IGenesyElementExtension Member

        public TextPositionInfo GetExtension()
        {
            // When the last child is the body, the extent ends at the child before it, so children
            // [keyword, target, body] give the target's end; otherwise the whole node's end is
            // used.
            if (_parseNode.Children[_parseNode.Children.Count - 1].SymbolId == (int)GenesySymbol.BlockOrInstruction && _parseNode.Children.Count > 1)
            {
                return _parseNode.Children[_parseNode.Children.Count - 2].TextEnd;
            }
            return _parseNode.TextEnd;
        }

#endregion        
        protected override void LoadChildren(DeriveNode node, GenesyParser parser)
        {
            switch ((GenesySymbol)node.SymbolId)
            {
                case GenesySymbol.ElementId:
                    // Only the first child of these wrapper symbols is parsed.
                    Identifier = parser.ParseIdentifier(this, node.Children[0]);
                    break;
                case GenesySymbol.TransformUse:
                    UseIdentifier = parser.ParseIdentifier(this, node.Children[0]);
                    break;
                case GenesySymbol.TransformModifier:
                    // Keywords accumulate, so several can be combined; an unknown keyword throws
                    // NotImplementedException.
                    switch (node.Text)
                    {
                        case "direct":
                            Modifiers |= GenesyTransformModifier.Direct;
                            break;
                        case "unchecked":
                            Modifiers |= GenesyTransformModifier.Unchecked;
                            break;
                        case "oneway":
                            Modifiers |= GenesyTransformModifier.OneWay;
                            break;
                        case "nocache":
                            Modifiers |= GenesyTransformModifier.NoCache;
                            break;
                        case "twoway":
                            Modifiers |= GenesyTransformModifier.TwoWay;
                            break;
                        case "explicit":
                            Modifiers |= GenesyTransformModifier.Explicit;
                            break;
                        default:
                            throw new NotImplementedException();
                    }
                    break;
                case GenesySymbol.TransformThrough:
                    // The through identifier sits two levels below the wrapper symbol.
                    ThroughIdentifier = parser.ParseIdentifier(this, node.Children[0].Children[0]);
                    break;
                case GenesySymbol.TransformBy:
                    ByElement = parser.ParseReference(this, node.Children[0], GenesyParseReferenceMode.Auto);
                    break;
                case GenesySymbol.ElementReference:
                    // A reference directly under the transform is its target and is parsed from
                    // the node itself rather than from a child.
                    Target = parser.ParseReference(this, node, GenesyParseReferenceMode.Auto);
                    break;
                default:
                    // All other symbols go to the container's own content handling.
                    base.LoadChildren(node, parser);
                    break;
            }
        }


        protected internal override void Initialize(GenesyElementInitFlags step)
        {
            // The nearest enclosing define, if any, decides the implicit two-way rule and is the
            // target of the generated pair.
            GenesyDefine define = this.FindAncestorContainer<GenesyDefine>();
            // A direct transform in a global define that is not instance-only becomes two-way
            // unless oneway is given; plain "direct" inside such a define ends up as Direct |
            // TwoWay.
            if (define != null && define.IsGlobal && !define.IsInstanceOnly && this.IsDirect && !this.IsOneWay)
            {
                Modifiers |= GenesyTransformModifier.TwoWay;
            }
            // A two-way transform gets two generated steps: a variable named after the define plus
            // "Input" that captures "in", then a nested one-way transform targeting the define
            // that outputs that variable. The nested one is one-way so this check does not add a
            // further pair. Outside a define there is no define to target, and no pair is added.
            if (IsTwoWay && define != null)
            {
                // Built before the variable but added after it, so the content order is the
                // variable first and then the nested transform that outputs it.
                GenesyTransform twoWayTransform = new GenesyTransform();
                twoWayTransform.Modifiers = GenesyTransformModifier.OneWay;
                // The target is the define's static name: for a define Point, the target is Point
                // and the captured variable is PointInput.
                twoWayTransform.Target = new GenesySimpleReference(define.Identifier.Static);
                twoWayTransform.Content.Add(new GenesyOut()
                {
                    Expressions = [new GenesyReferenceExpression(GenesyParseReferenceMode.Auto)
                    {
                        Reference = new GenesyVariableReference(define.Identifier.Static +"Input")
                    }]
                });
                
                this.Content.Add(new GenesyVar()
                {
                    Identifier = define.Identifier.Static + "Input",
                    InitExpression = new GenesyReferenceExpression(GenesyParseReferenceMode.Auto)
                    {
                        Reference = new GenesyVariableReference("in")
                    }
                });
                this.Content.Add(twoWayTransform);
            }
            if (ByElement != null)
            {
                ByElement.Initialize(step);
            }
            if (ThroughIdentifier != null)
            {
                ThroughIdentifier.Initialize(step);
            }
            if (Target != null)
            {
                Target.Initialize(step);
                if (!IsNoCache)
                {
                    // The caching flag is added after the target's own initialization.
                    Target.Flags |= GenesyReferenceFlags.AllowCache;
                }
            }

            if (UseIdentifier != null)
            {
                UseIdentifier.Initialize(step);
            }

            if (Identifier != null)
            {
                Identifier.Initialize(step);
            }
            base.Initialize(step);
        }

        public override void ToString(IndentTextWriter result, string format)
        {
            // Keywords are printed in a fixed order, not the parsed order; Direct | TwoWay prints
            // as "transform direct twoway ".
            result.Write("transform ");
            if (IsDirect)
                result.Write("direct ");
            if (IsNoCache)
                result.Write("nocache ");
            if (IsTwoWay)
                result.Write("twoway ");
            if (IsOneWay)
                result.Write("oneway ");
            if (IsUnchecked)
                result.Write("unchecked ");
            if (IsExplicit)
                result.Write("explicit ");
            FormatPriority(result);

            if (Target != null)
            {
                Target.ToString(result, format);
            }
            if (Identifier != null)
                result.Write(" identifier ").Write(Identifier);

            // Only this statement form prints the use clause, and format "H" omits the semicolon;
            // without by or through, the body block is printed instead.
            if (ByElement != null || ThroughIdentifier != null)
            {
                if (ByElement != null)
                {
                    result.Write(" by ");
                    ByElement.ToString(result, format);
                }
                else if (this.ThroughIdentifier != null)
                {
                    result.Write(" through ");
                    result.Write(ThroughIdentifier);
                }
                if (UseIdentifier != null)
                {
                    result.Write(" use ");
                    result.Write(UseIdentifier);
                }
                if (format != "H")
                    result.Write(";");
            }
            else
            {
                FormatBlock(result, format, false);
            }
        }


        protected override GenesyExecutionResult ExecuteWork(GenesyExecuteRequest request)
        {
            // Running as the context element executes the body. Any other execution only hands the
            // transform to the output node and reports Normal.
            if (GenesyContext.Current.ContextElement == this)
            {
                return base.ExecuteWork(request);
            }
            else
            {
                // If the output node is not a GenesyElementNode, nothing is appended and the
                // result is still Normal.
                GenesyElementNode outputNode = GenesyContext.Current.ActiveBlock.OutputNode as GenesyElementNode;
                if (outputNode != null)
                {
                    outputNode.AppendTransform(this, GenesyContext.Current.CreateSnapshot(null, null, GenesyContextSnapeshotFlags.None));
                }
            }
            return GenesyExecutionResult.Normal;
        }


        #region Properties	
        public bool IsDirect
        {
            get
            {
                return (Modifiers & GenesyTransformModifier.Direct) != 0;
            }
        }
        public bool IsNoCache
        {
            get
            {
                return (Modifiers & GenesyTransformModifier.NoCache) != 0;
            }
        }
        public bool IsTwoWay
        {
            get
            {
                return (Modifiers & GenesyTransformModifier.TwoWay) != 0;
            }
        }

        public bool IsOneWay
        {
            get
            {
                return (Modifiers & GenesyTransformModifier.OneWay) != 0;
            }
        }
        public bool IsUnchecked
        {
            get
            {
                return (Modifiers & GenesyTransformModifier.Unchecked) != 0;
            }
        }
        public bool IsExplicit
        {
            get
            {
                return (Modifiers & GenesyTransformModifier.Explicit) != 0;
            }
        }
        #endregion
        #region IGenesyElement Members




        public override GenesyElementClass Class
        {
            // The transform is classed as structure, definition and inline at the same time.
            get { return GenesyElementClass.Structure | GenesyElementClass.Definition | GenesyElementClass.Inline; }
        }

        #endregion


        #region IGenesyConditionalElement Members

        /// <summary>
        /// An enclosing when sets these two members through its condition propagation when the
        /// transform has no condition of its own.
        /// </summary>
        public GenesyElementConditionType ConditionType { get; set; }

        public GenesyExpression Condition{ get; set; }
        #endregion

    }
}
