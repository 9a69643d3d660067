/*
 * Evaluates a stored expression against a stored type inside a new context block. When an
 * environment is attached, the block opens a new scope, and a stored context node, if one is set,
 * replaces the node passed in.
 */
using System;
using Genesy.Nodes;
using Genesy.Core.Expression;

namespace Genesy.Core
{
    public sealed class GenesyDynamicValue
    {
        public INode ContextNode;
        public GenesyEnvironment Environment;
        public GenesyExpression Expression;
        public GenesyReference Type;

        public object Calculate(INode contextNode, Type systemType)
        {
            var flags = GenesyContextBlockFlags.None;

            if (Environment != null)
            {
                flags |= GenesyContextBlockFlags.NewScope;
                if (ContextNode != null)
                    contextNode = ContextNode;
            }

            // The using closes the block when Evaluate returns or throws. Evaluate always receives
            // the NoDynamic flag.
            using (GenesyContext.Current.BeginBlock(contextNode, null, Environment, flags))
                return Expression.Evaluate(Type, systemType, GenesyExpressionEvalFlags.NoDynamic);
        }
    }
}
