/*
 * Wraps an expression so that it can stand as an instruction. Executing it evaluates the
 * expression for its effects and discards the value. The one exception is a reference expression
 * that yields a value while an output listener is active: that only logs a warning and triggers a
 * debug break, because the value is not written out automatically.
 */
using Genesy.Core.Expression;
using Genesy.Nodes;

namespace Genesy.Core
{
    public sealed class GenesyExpressionElement : GenesyElement
    {
        public GenesyExpression Expression;

        public GenesyExpressionElement()
        {
        }

        public GenesyExpressionElement(GenesyExpression expression)
        {
            Expression = expression;

            // The wrapper takes the expression's parse node as its own, so code that reads
            // _parseNode on the element sees the expression's source.
            _parseNode = expression.ParseNode;
        }

        protected override void LoadChildren(ParserNet.DeriveNode node, GenesyParser parser)
        {
            switch ((GenesySymbol)node.SymbolId)
            {
                case GenesySymbol.Expression:
                    {
                        Expression = parser.ParseExpression(this, node, GenesyParseExpressionFlags.None);

                        break;
                    }

                default:
                    {
                        base.LoadChildren(node, parser);

                        break;
                    }
            }
        }

        protected internal override void Initialize(GenesyElementInitFlags step)
        {
            if (Expression != null)
            {
                Expression.Initialize(step);
            }

            base.Initialize(step);
        }

        protected override GenesyExecutionResult ExecuteWork(GenesyExecuteRequest request)
        {
            var result = Expression.Evaluate();
            // All three conditions must hold. A null result, a non-reference expression, or a
            // missing OutputListener means the value is simply dropped.
            if (Expression is GenesyReferenceExpression && GenesyContext.Current.OutputListener != null &&
                result != null)
            {
                Genesy.Core.Services.Log.Warning("Automatic output not supported.");
                GenesyDiagnosticFunctions.DebugBreak();
            }
            return GenesyExecutionResult.Normal;
        }

        public override void ToString(IndentTextWriter result, string format)
        {
            // Expression is written without a null check, followed by a semicolon unless the
            // format is "H".
            Expression.ToString(result, format);
            if (format != "H") { result.Write(';'); }
        }

        public override GenesyElementClass Class
        {
            get
            {
                return GenesyElementClass.Instruction | GenesyElementClass.NoInline;
            }
        }
    }
}
