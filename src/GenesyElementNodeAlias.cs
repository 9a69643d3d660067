/*
 * Exposes a named expression as a function. The value is evaluated on the first call and kept only
 * when AllowCache is set. It is then returned as it is, or, when call arguments are given, passed
 * with them to GenesyNodeQuery.Invoke.
 */
using Genesy.Core.Expression;
using Genesy.Nodes;

namespace Genesy.Core
{
    public sealed class GenesyElementNodeAlias : GenesyElementNodePart, IGenesyFunction
    {
        public GenesyExpression Expression;
        public object Value;
        public bool IsLoaded;
        public bool AllowCache;

        public object Execute(GenesyExpression[] arguments, object[] argumentsValue, GenesyFunctionExecuteFlags flags)
        {
            if (!IsLoaded)
            {
                using (GenesyContext.Current.BeginBlock(SourceNode, null, Environment, GenesyContextBlockFlags.None))
                {
                    Value = Expression.Evaluate();
                }

                // With AllowCache false, IsLoaded stays false, so every call evaluates the
                // expression again.
                IsLoaded = AllowCache;
            }

            if (arguments != null && arguments.Length > 0)
            {
                return GenesyNodeQuery.Invoke(new NodeMixedResult(Value), arguments, argumentsValue);
            }
            else
            {
                return Value;
            }
        }

        public string Name { get; set; }
    }
}
