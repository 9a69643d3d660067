/*
 * Declares a function or procedure on the node currently being output. When executed outside its
 * own context, it appends itself and a context snapshot to the active block's output node; as the
 * ContextElement, its body runs as a container. Loading reads the "func" or "proc" keyword,
 * modifier keywords, formal arguments, an optional type and an optional name. Initialize validates
 * naming and priority, initializes the arguments and name, and derives the Global, Local and
 * Dynamic modifiers before the base element initializes.
 */
using Talnovia.ServiceModel;
using Genesy.Nodes;
using System;

namespace Genesy.Core
{
    public sealed class GenesyFunction : GenesyContainer, IGenesyParametricElement, IGenesyConditionalElement, ILanguageElement, IGenesyNamedElement
    {
        public GenesyFunctionType FunctionType;
        public GenesyFunctionModifier Modifiers;
        /// <summary>
        /// Grows by one slot for each parsed parameter, in source order. It is null for a function
        /// that has none.
        /// </summary>
        public GenesyFormalArgument[] FormalArguments;
        /// <summary>
        /// Optional declared type, parsed in Type mode and written after a colon.
        /// </summary>
        public GenesyReference Type;
        /// <summary>
        /// Null for an anonymous function, which Initialize allows only with inline placement.
        /// </summary>
        public GenesyIdentifier Identifier;

        protected override GenesyExecutionResult ExecuteWork(GenesyExecuteRequest request)
        {
            if (GenesyContext.Current.ContextElement == this)
            {
                return base.ExecuteWork(request);
            }
            var parentNode = GenesyContext.Current.ActiveBlock.OutputNode as GenesyElementNode;
            // When the active output node is not an element node, the declaration registers
            // nothing.
            if (parentNode != null)
            {
                parentNode.AppendFunction(this, GenesyContext.Current.CreateSnapshot());
            }
            return GenesyExecutionResult.Normal;
        }

        protected internal override void Initialize(GenesyElementInitFlags step)
        {
            // A nameless function outside inline placement fails first. The priority check
            // therefore applies to named functions and to anonymous inline ones.
            if (Identifier == null && Placement != GenesyElementPlacement.Inline)
            {
                throw new GenesySemanticException("Anonymous function are supported only inside inline expression.", this);
            }
            else if (Priority != 0 && !IsDynamic && ConditionType == GenesyElementConditionType.None)
            {
                throw new GenesySemanticException("Priority declaration is valid only for dynamic functions / procedures.", this);
            }
            if (FormalArguments != null)
            {
                foreach (var fa in FormalArguments)
                {
                    fa.Initialize(step);
                }
            }
            if (Identifier != null)
            {
                Identifier.Initialize(step);
            }
            // A function with a GenesyDocument ancestor becomes Global even if "local" was parsed,
            // which leaves both bits set. Local is added only when Global is absent.
            if (this.FindAncestorContainer<GenesyDocument>() != null)
            {
                Modifiers |= GenesyFunctionModifier.Global;
            }
            if (!IsGlobal)
            {
                Modifiers |= GenesyFunctionModifier.Local;
            }
            // A condition of any type implies Dynamic.
            if (ConditionType != GenesyElementConditionType.None)
            {
                Modifiers |= GenesyFunctionModifier.Dynamic;
            }

            base.Initialize(step);
        }

        public override GenesyElementClass Class
        {
            get
            {
                return GenesyElementClass.Structure | GenesyElementClass.Definition | GenesyElementClass.Inline;
            }
        }

        protected override void LoadChildren(ParserNet.DeriveNode node, GenesyParser parser)
        {
            switch ((GenesySymbol)node.SymbolId)
            {
                case GenesySymbol.Identifier:
                    Identifier = parser.ParseIdentifier(this, node);
                    break;

                case GenesySymbol.FunctionType:
                    {
                        switch (node.Text)
                        {
                            case "func":
                                FunctionType = GenesyFunctionType.Function;
                                break;

                            case "proc":
                                FunctionType = GenesyFunctionType.Procedure;
                                break;

                            default:
                                throw new NotSupportedException();
                        }

                        break;
                    }

                case GenesySymbol.FunctionModifier:
                    {
                        switch (node.Text)
                        {
                            // Known modifiers return at once and skip the base loader. An unknown
                            // modifier word throws only when its node has no children; otherwise
                            // the node goes to base.LoadChildren.
                            case "global":
                                Modifiers |= GenesyFunctionModifier.Global;
                                return;

                            case "local":
                                Modifiers |= GenesyFunctionModifier.Local;
                                return;

                            case "inline":
                                Modifiers |= GenesyFunctionModifier.Inline;
                                return;

                            case "dynamic":
                                Modifiers |= GenesyFunctionModifier.Dynamic;
                                return;

                            default:
                                if (node.Children.Count == 0)
                                {
                                    throw new NotSupportedException();
                                }
                                break;
                        }

                        base.LoadChildren(node, parser);

                        break;
                    }

                case GenesySymbol.ElementReference:
                    {
                        Type = parser.ParseReference(this, node, GenesyParseReferenceMode.Type);

                        break;
                    }

                case GenesySymbol.Parameter:
                    {
                        // Each parameter resizes the array by one, so n parameters cause n
                        // resizes. The new argument always goes into the last slot.
                        Array.Resize(ref FormalArguments, (FormalArguments == null) ? 1 : FormalArguments.Length + 1);
                        FormalArguments[FormalArguments.Length - 1] = parser.ParseElement<GenesyFormalArgument>(this, node);

                        break;
                    }

                default:
                    {
                        base.LoadChildren(node, parser);

                        break;
                    }
            }
        }

        public override void ToString(IndentTextWriter result, string format)
        {
            // Any type other than Function is written as "proc".
            if (FunctionType == GenesyFunctionType.Function)
            {
                result.Write("func ");
            }
            else
            {
                result.Write("proc ");
            }
            // Flags are written in a fixed order. After Initialize they include the derived bits,
            // so the text can show "global", "local" or "dynamic" that the source did not contain.
            if (IsGlobal)
            {
                result.Write("global ");
            }
            if (IsLocal)
            {
                result.Write("local ");
            }
            if (IsInline)
            {
                result.Write("inline ");
            }
            if (IsDynamic)
            {
                result.Write("dynamic ");
            }
            FormatPriority(result);
            if (Identifier != null)
            {
                result.Write(Identifier);
            }
            // The parentheses are left out entirely when there are no formal arguments.
            if (FormalArguments != null && FormalArguments.Length > 0)
            {
                result.Write('(');
                for (int i = 0; i < FormalArguments.Length; i++)
                {
                    if (i > 0)
                    {
                        result.Write(", ");
                    }
                    FormalArguments[i].ToString(result, format);
                }
                result.Write(')');
            }
            if (Type != null)
            {
                result.Write(" : ").Write(Type);
            }
            FormatBlock(result, format, false);
        }

        public bool IsGlobal
        {
            get
            {
                return (Modifiers & GenesyFunctionModifier.Global) != 0;
            }
        }

        public bool IsLocal
        {
            get
            {
                return (Modifiers & GenesyFunctionModifier.Local) != 0;
            }
        }

        public bool IsInline
        {
            get
            {
                return (Modifiers & GenesyFunctionModifier.Inline) != 0;
            }
        }

        public bool IsDynamic
        {
            get
            {
                return (Modifiers & GenesyFunctionModifier.Dynamic) != 0;
            }
        }

        /// <summary>
        /// Always false for this element.
        /// </summary>
        public bool IsInstanceOnly
        {
            get
            {
                return false;
            }
        }

        GenesyFormalArgument[] IGenesyParametricElement.GetFormalArguments()
        {
            return FormalArguments;
        }

        GenesyIdentifier IGenesyNamedElement.Name => Identifier;

        /// <summary>
        /// Within this class ConditionType is read only in Initialize, and Condition is never read.
        /// </summary>
        public GenesyElementConditionType ConditionType { get; set; }

        public Core.Expression.GenesyExpression Condition { get; set; }
    }
}
