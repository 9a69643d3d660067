/*
 * Groups every function declared under one name and picks one of them on each call from the
 * argument values. AppendFunction keeps the list sorted by descending priority, with
 * later-appended functions ahead of earlier ones of equal priority. Execute binds, then runs the
 * chosen function, or returns null when none fits.
 */
using System.Collections.Generic;
using System.Linq;
using Genesy.Core.Expression;

namespace Genesy.Core
{
    public class GenesyElementNodeDynamicFunction : GenesyElementNodePart, IGenesyDynamicFunction, IGenesyFunction
    {
        private string _name;
        private List<GenesyElementNodeFunction> _functions;

        public GenesyElementNodeDynamicFunction(string name)
        {
            _name = name;
            _functions = new List<GenesyElementNodeFunction>();
        }

        public void AppendFunction(GenesyElementNodeFunction function)
        {
            // Order records the insertion position; CompareTo uses it as the tie-break when Sort
            // runs.
            function.Order = _functions.Count;
            _functions.Add(function);
            _functions.Sort();
            function.DynamicParent = this;
        }

        public string Name
        {
            get { return _name; }
        }

        public object Execute(GenesyExpression[] arguments, object[] argumentsValue, GenesyFunctionExecuteFlags flags)
        {
            return Execute(arguments, argumentsValue, null, flags);
        }

        /// <summary>
        /// exceptList keeps the given functions out of the choice; binding looks only at argument
        /// values, not at the expressions.
        /// </summary>
        public object Execute(GenesyExpression[] arguments, object[] argumentsValue, IEnumerable<IGenesyFunction> exceptList, GenesyFunctionExecuteFlags flags)
        {
            GenesyElementNodeFunction function = Bind(argumentsValue, exceptList) as GenesyElementNodeFunction;

            if (function != null)
            {
                return function.Execute(arguments, argumentsValue, flags);
            }

            return null;
        }

        /// <summary>
        /// A candidate replaces the running best, which starts as none with a sum of zero, only
        /// with a strictly larger summed match, or with an equal sum when it has a condition and
        /// the best has none. Example: with C (priority 1, sum 1) and A (priority 0, sum 3), C is
        /// chosen.
        /// </summary>
        public IGenesyFunction Bind(object[] argumentsValue, IEnumerable<IGenesyFunction> exceptList)
        {
            GenesyElementNodeFunction result = null;
            int maxMatch = 0;
            bool isDefined = false;

            foreach (var function in _functions)
            {
                if ((exceptList != null) && (exceptList.Contains(function)))
                {
                    continue;
                }

                var argsMatch = GenesyCore.GetArgumentsMatchIndexes(function.Element.FormalArguments, argumentsValue);
                if (argsMatch != null)
                {
                    // A zero index marks an argument that fits no formal argument.
                    if (argsMatch.Any(a => a == 0))
                    {
                        continue;
                    }

                    // The condition is evaluated only for functions whose arguments fit.
                    if (function.IsAvailable(this, argumentsValue))
                    {
                        int totalMatch = argsMatch.Sum();
                        bool currentIsDefined = (function.Element.ConditionType != GenesyElementConditionType.None);

                        // The list is sorted, so once a best exists, later candidates have equal
                        // or lower priority; lower ones are always skipped.
                        if ((result == null) || (function.Element.Priority <= result.Element.Priority))
                        {
                            if ((totalMatch <= maxMatch) || ((result != null) && (result.Element.Priority > function.Element.Priority)))
                            {
                                if (!((totalMatch == maxMatch) && !isDefined && currentIsDefined) || ((result != null) && (result.Element.Priority > function.Element.Priority)))
                                {
                                    continue;
                                }
                            }
                        }

                        maxMatch = totalMatch;
                        result = function;
                        isDefined = currentIsDefined;
                    }
                }
            }

            return result;
        }

        public IEnumerable<GenesyElementNodeFunction> Functions
        {
            get { return _functions; }
        }

        IEnumerable<IGenesyFunction> IGenesyDynamicFunction.Functions()
        {
            return _functions;
        }
    }
}
