/*
 * Lets a lambda expression be called as a function: each call opens a block on the stored
 * environment, binds the argument values to the lambda's formal arguments, then returns the body's
 * evaluated value.
 */
using Genesy.Core.Expression;

namespace Genesy.Core
{
    /// <summary>
    /// Fonction générique exécutant une expression lambda.
    /// </summary>
    public class GenesyLambdaFunction : IGenesyFunction
    {
        public GenesyEnvironment Environment;
        public GenesyLambdaExpression Expression;

        public GenesyLambdaFunction(GenesyEnvironment environment, GenesyLambdaExpression expression)
        {
            Environment = environment;
            Expression = expression;
        }

        public string Name
        {
            get { return "Lambda"; }
        }

        /// <summary>
        /// Only argumentsValue is used; the arguments expressions and the flags are ignored.
        /// </summary>
        public object Execute(GenesyExpression[] arguments, object[] argumentsValue, GenesyFunctionExecuteFlags flags)
        {
            // The using disposes the block even if evaluation throws.
            using (GenesyContext.Current.BeginBlock(this.Environment, GenesyContextBlockFlags.None))
            {
                GenesyCore.LoadArguments(Expression.FormalArguments, argumentsValue, null);

                return Expression.Expression.Evaluate();
            }
        }
    }
}
