/*
 * Wraps a reflected method so the script engine can call it under Name: Execute maps script
 * arguments onto the method's parameters and invokes it on Instance. An argument comes either from
 * an expression, evaluated to the target parameter type, or from a value already held in
 * argumentsValue at the same index. A method whose only parameter is object[], or whose last
 * parameter is a params array, receives its values in bulk instead.
 */
using System;
using System.Reflection;
using Genesy.Nodes;

namespace Genesy.Core
{
    public sealed class GenesyBuiltInFunction : IGenesyFunction
    {
        public string Name { get; set; }
        public Object Instance;
        public MethodInfo Method;

        public object Execute(Expression.GenesyExpression[] arguments, object[] argumentsValue, GenesyFunctionExecuteFlags flags)
        {
            var parameters = Method.GetParameters();
            var callArguments = new object[parameters.Length];

            // When arguments is null, every parameter is passed as null, even one that declares a
            // default value.
            if (arguments != null)
            {
                // Example: a method taking a single object[] and called with three arguments
                // receives one array holding all three values.
                if (parameters.Length == 1 && parameters[0].ParameterType == typeof(object[]))
                {
                    callArguments[0] = argumentsValue ?? GenesyCore.LoadArguments(arguments);
                }
                else
                {
                    // Arguments beyond the parameter count are ignored, unless a params array
                    // gathers them. Parameters without an argument take their default value, or
                    // stay null.
                    for (int i = 0; i < parameters.Length; i++)
                    {
                        if (i < arguments.Length)
                        {
                            // A params array as the last parameter gathers the remaining values
                            // the same way.
                            if (i == parameters.Length - 1 && parameters[i].IsDefined(typeof(ParamArrayAttribute)))
                                callArguments[i] = argumentsValue?[i..] ?? GenesyCore.LoadArguments(arguments[i..]);
                            else if (arguments[i] != null)
                            {
                                callArguments[i] = arguments[i].Evaluate(null, parameters[i].ParameterType, Expression.GenesyExpressionEvalFlags.None);
                            }
                            else
                            {
                                // A null expression slot means its value was supplied in advance,
                                // so argumentsValue must cover this index.
                                callArguments[i] = GenesyCore.LoadValue(argumentsValue[i], null, null, parameters[i].ParameterType);
                            }
                        }
                        else if (parameters[i].HasDefaultValue)
                            callArguments[i] = parameters[i].DefaultValue;
                    }
                }
            }

            // DoNotWrapExceptions lets an exception thrown by the method surface as itself rather
            // than wrapped in a TargetInvocationException; Instance may be null for a static
            // method.
            return Method.Invoke(Instance, BindingFlags.DoNotWrapExceptions, null, callArguments, null);
        }

        public override string ToString()
        {
            return String.Format("[{0}]", Name);
        }

    }
}
