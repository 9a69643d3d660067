/*
 * Binds a name globally to the value of an expression. Executing it evaluates the identifier to
 * get the name, then evaluates the expression with a simple reference to that name and the
 * DynamicKeepEnvironment flag. The result is stored as a global mapping in the current context.
 */
using System;
using Genesy.Core.Expression;
using Genesy.Nodes;

namespace Genesy.Core
{
    public class GenesyForUse : GenesyElement
    {
        public GenesyExpression Expression;
        public GenesyIdentifier Identifier;

        public override void ToString(IndentTextWriter result, string format)
        {
            result.Write("for ");
            // Uses the identifier's own ToString, unlike the writer-based formatting used for the
            // expression.
            result.Write(Identifier.ToString());
            result.Write(" use ");
            Expression.ToString(result, format);
            if (format != "H") { result.Write(';'); }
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

                case GenesySymbol.Identifier:
                    {
                        Identifier = parser.ParseIdentifier(this, node);
                        break;
                    }

                default:
                    {
                        base.LoadChildren(node, parser);

                        break;
                    }
            }
        }

        protected override GenesyExecutionResult ExecuteWork(GenesyExecuteRequest request)
        {
            var name = Identifier.Evaluate();
            // The name is evaluated once and serves both as the mapping key and as the reference
            // handed to the expression.
            GenesyContext.Current.SetGlobalMapping(name, Expression.Evaluate(new GenesySimpleReference(name), null, GenesyExpressionEvalFlags.DynamicKeepEnvironment));
            return GenesyExecutionResult.Normal;
        }

        public override GenesyElementClass Class
        {
            get
            {
                return GenesyElementClass.Instruction | GenesyElementClass.Global | GenesyElementClass.NoInline;
            }
        }

        protected internal override void Initialize(GenesyElementInitFlags step)
        {
            if (Expression != null)
            {
                Expression.Initialize(step);
                // IsStatic is checked only after the expression's own Initialize has run. Any
                // expression that is not static is then marked Dynamic.
                if (!Expression.IsStatic)
                {
                    Expression.Flags |= GenesyExpressionFlags.Dynamic;
                }
            }
            if (Identifier != null)
            {
                Identifier.Initialize(step);
            }
            base.Initialize(step);
        }
    }
}
