/*
 * Implements the return, continue and break instructions, turning each into the matching execution
 * result for the surrounding elements to act on. A return may carry a value, which is evaluated
 * and stored on the current output listener before the Return result is given back. Initialize
 * checks that only return carries a value and that the value sits inside a suitable function
 * ancestor.
 */
using Genesy.Core.Expression;
using Genesy.Nodes;
using System;

namespace Genesy.Core
{
    public sealed class GenesyReturn : GenesyElement
    {
        public GenesyReturnMode Mode;
        public GenesyExpression Expression;

        protected override GenesyExecutionResult ExecuteWork(GenesyExecuteRequest request)
        {
            switch (this.Mode)
            {
                case GenesyReturnMode.Return:
                    if (Expression != null)
                        GenesyContext.Current.OutputListener.ReturnValue = Expression.Evaluate();
                    return GenesyExecutionResult.Return;

                case GenesyReturnMode.Continue:
                    return GenesyExecutionResult.Continue;

                case GenesyReturnMode.Break:
                    return GenesyExecutionResult.Break;

                default:
                    throw new NotImplementedException();
            }
        }

        protected override void LoadChildren(ParserNet.DeriveNode node, GenesyParser parser)
        {
            switch ((GenesySymbol)node.SymbolId)
            {
                case GenesySymbol.ReturnMode:
                    // The keyword text selects the mode, and unknown text throws
                    // NotSupportedException.
                    switch (node.Text)
                    {
                        case "return":
                            Mode = GenesyReturnMode.Return;
                            break;

                        case "continue":
                            Mode = GenesyReturnMode.Continue;
                            break;

                        case "break":
                            Mode = GenesyReturnMode.Break;
                            break;

                        default:
                            throw new NotSupportedException();
                    }
                    break;

                case GenesySymbol.Expression:
                    Expression = parser.ParseExpression(this, node);
                    break;

                default:
                    base.LoadChildren(node, parser);
                    break;
            }
        }

        protected internal override void Initialize(GenesyElementInitFlags step)
        {
            // A value on continue or break is rejected before the ancestor check runs.
            if (Expression != null && Mode != GenesyReturnMode.Return)
                throw new GenesySemanticException("Return value is supported only with return statement.", this);

            if (Expression != null)
            {
                // A value is allowed only when the nearest containing function exists and its
                // FunctionType is not Function. A missing ancestor or a Function type raises a
                // semantic exception.
                var ancestorFunction = FindAncestorContainer<GenesyFunction>();

                if (ancestorFunction == null || ancestorFunction.FunctionType == GenesyFunctionType.Function)
                    throw new GenesySemanticException("Return value is supported only inside a procedure.", this);
            }

            // The expression is initialized only after both checks have passed.
            if (Expression != null)
                Expression.Initialize(step);

            base.Initialize(step);
        }

        public override GenesyElementClass Class
        {
            get { return GenesyElementClass.Instruction | GenesyElementClass.NoInline; }
        }

        public override void ToString(Nodes.IndentTextWriter result, string format)
        {
            // Writes the keyword for the mode, then a space and the value when there is one, e.g.
            // return x;.
            switch (Mode)
            {
                case GenesyReturnMode.Break:
                    result.Write("break");
                    break;
                
                case GenesyReturnMode.Continue:
                    result.Write("continue");
                    break;

                case GenesyReturnMode.Return:
                    result.Write("return");
                    break;
            }

            if (Expression != null)
            {
                result.Write(" ");
                Expression.ToString(result, format);
            }

            if (format != "H")
                result.Write(';');
        }
    }
}
