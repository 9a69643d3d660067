/*
 * Declares a variable. Parsing fills in the name, optional type, initializer and modifiers.
 * Execution evaluates the initializer against the type and stores the value in the current context
 * as a parameter with CreateAlways. It then sends a non-null value to the output listener when out
 * is set, and appends the parameter to the output node when global is set. ToString rebuilds the
 * form "var [ref] [global] [out] $name [: type] [= expr];".
 */
using Genesy.Core.Expression;
using Genesy.Nodes;
using ParserNet;

namespace Genesy.Core
{
    public sealed class GenesyVar : GenesyElement
    {
        public string Identifier;
        public GenesyExpression InitExpression;
        public GenesyReference Type;
        public GenesyVarModifier Modifiers;

        protected override void LoadChildren(DeriveNode node, GenesyParser parser)
        {
            switch ((GenesySymbol)node.SymbolId)
            {
                case GenesySymbol.OutDirective:
                    // Out comes from a separate directive symbol, not from the modifier keywords.
                    Modifiers |= GenesyVarModifier.Out;
                    break;
                case GenesySymbol.VariableReference:
                    // The first character of the variable reference text is dropped, so "$count"
                    // stores "count"; ToString adds the "$" back.
                    this.Identifier = node.Text.Substring(1);
                    break;
                case GenesySymbol.ElementReference:
                    // The type is parsed in Type mode, while the other references in these
                    // elements use Auto.
                    this.Type = parser.ParseReference(this, node, GenesyParseReferenceMode.Type);
                    break;
                case GenesySymbol.Expression:
                    this.InitExpression = parser.ParseExpression(this, node, GenesyParseExpressionFlags.None);
                    break;
                case GenesySymbol.VarModifier:
                    // Modifier keywords accumulate; an unknown keyword throws
                    // NotSupportedException.
                    switch (node.Text)
                    {
                        case "ref":
                            Modifiers |= GenesyVarModifier.Reference;
                            break;
                        case "global":
                            Modifiers |= GenesyVarModifier.Global;
                            break;
                        default:
                            throw new NotSupportedException();
                    }
                    break;
                default:
                    base.LoadChildren(node, parser);
                    break;
            }
        }

        protected internal override void Initialize(GenesyElementInitFlags step)
        {
            if (InitExpression != null)
            {
                InitExpression.Initialize(step);
            }
            GenesyReferenceExpression referenceExpression = InitExpression as GenesyReferenceExpression;
            if (referenceExpression != null && referenceExpression.Block != null)
            {
                // Only a reference initializer with a block gets the Reference disposition, and
                // only after it has been initialized.
                referenceExpression.ParentDisposition = NodeParentDisposition.Reference;
            }
            base.Initialize(step);
        }

        protected override GenesyExecutionResult ExecuteWork(GenesyExecuteRequest request)
        {
            // Without an initializer the variable is stored with a null value.
            object value = null;
            if (InitExpression != null)
            {
                // The declared type, which may be null, is passed to the evaluation.
                value = InitExpression.Evaluate(Type);
            }
            // Parameter flags mirror the modifiers: "var ref global $x" yields Reference | Global.
            GenesyParameterFlags flags = GenesyParameterFlags.None;
            if (IsReference)
            {
                flags |= GenesyParameterFlags.Reference;
            }
            if (IsGlobal)
            {
                flags |= GenesyParameterFlags.Global;
            }
            GenesyParameter parameter = GenesyContext.Current.SetParameterValue(Identifier, Type, value, flags, GenesyParameterCreation.CreateAlways);
            // A null value is never sent, even with out, and nothing is sent when no listener is
            // set.
            if (value != null && IsOut && GenesyContext.Current.OutputListener != null)
            {
                GenesyContext.Current.OutputListener.Out(value, NodeParentDisposition.None);
            }
            if (IsGlobal)
            {
                // A global variable is also attached to the output node when that node is a
                // GenesyElementNode; otherwise only the context holds it.
                GenesyElementNode outputNode = GenesyContext.Current.ActiveBlock.OutputNode as GenesyElementNode;
                if (outputNode != null)
                {
                    outputNode.AppendParameter(parameter);
                }
            }
            return GenesyExecutionResult.Normal;
        }


        public override void ToString(IndentTextWriter result, string format)
        {
            result.Write("var ");
            if (IsReference)
                result.Write("ref ");
            if (IsGlobal)
                result.Write("global ");
            if (IsOut)
                result.Write("out ");
            result.Write('$').Write(this.Identifier);
            if (Type != null)
            {
                result.Write(" : ");
                Type.ToString(result, format);
            }

            if (this.InitExpression != null)
            {
                result.Write(" = ");
                this.InitExpression.ToString(result, format);
            }

            if (format != "H")
                result.Write(';');
        }

        public override GenesyElementClass Class
        {
            get { return GenesyElementClass.Instruction | GenesyElementClass.Global; }
        }

        #region Properties	
        public bool IsReference
        {
            get
            {
                return (Modifiers & GenesyVarModifier.Reference) != 0;
            }
        }
        public bool IsGlobal
        {
            get
            {
                return (Modifiers & GenesyVarModifier.Global) != 0;
            }
        }
        public bool IsOut
        {
            get
            {
                return (Modifiers & GenesyVarModifier.Out) != 0;
            }
        }
        #endregion
    }
}
