/*
 * Lets a collector declaration supply nodes of a requested element type. Collect checks, in order,
 * that the requested type matches the declared one, that the call arguments fit the formal
 * arguments and that the condition holds. Only then does it run the collector body with an output
 * listener and an "out" parameter set up, and it returns the nodes the body wrote. A shared
 * counter blocks re-entry: while a Collect or a BeginCollect/EndCollect pair is active, Collect
 * returns null.
 */
using System.Linq;
using Genesy.Nodes;

namespace Genesy.Core
{
    public sealed class GenesyElementNodeCollector : GenesyElementNodePart, IGenesyCollector
    {
        public GenesyCollector Element;
        /// <summary>
        /// Holds the declared element type, resolved on the first Collect and reused by every later
        /// call.
        /// </summary>
        private INode _curElementTypeNode;
        /// <summary>
        /// Nesting count that Collect and BeginCollect/EndCollect share; any nonzero value makes
        /// Collect return null at once.
        /// </summary>
        private int _isCollecting;

        public bool IsAvailable()
        {
            if (Element.ConditionType == GenesyElementConditionType.None)
            {
                return true;
            }

            if (Element.ConditionType == GenesyElementConditionType.Undefined)
            {
                throw new System.NotImplementedException();
            }

            using (GenesyContext.Current.BeginBlock(this.SourceNode, Element, SourceNode.PrepareEnvironment(Environment), GenesyContextBlockFlags.NewScope))
            {
                return Element.Condition.Evaluate<bool>();
            }
        }

        public GenesyCollectResult Collect(GenesyReference elementType, object[] arguments, GenesyCollectFlags flags)
        {
            // A collector reached again while its own body is still collecting yields nothing
            // instead of recursing.
            if (_isCollecting != 0)
            {
                return null;
            }

            _isCollecting++;

            try
            {
                using (GenesyContext.Current.BeginBlock(SourceNode, Element, SourceNode.PrepareEnvironment(Environment), GenesyContextBlockFlags.NewScope))
                {
                    if (_curElementTypeNode == null)
                    {
                        _curElementTypeNode = this.Element.ElementType.ResolveSingleNode();
                    }

                    INode typeNode = null;
                    bool isSimpleType = false;

                    // Tries an exact match first. A simple declared type also accepts a request
                    // whose resolved type node matches the declared type in the reverse direction.
                    if (!GenesyNodeQuery.IsMatch(_curElementTypeNode, elementType))
                    {
                        if (this.Element.ElementType.IsSimpleType)
                        {
                            isSimpleType = true;
                            typeNode = elementType.ResolveSingleNode();

                            if (!GenesyNodeQuery.IsMatch(typeNode, this.Element.ElementType))
                            {
                                return null;
                            }
                        }
                        else
                        {
                            return null;
                        }
                    }

                    // Null means the arguments cannot be bound, and a zero index means some
                    // argument matches no formal argument; either rejects the request.
                    var argsMatch = GenesyCore.GetArgumentsMatchIndexes(Element.FormalArguments, arguments);
                    if ((argsMatch == null) || argsMatch.Any(a => a == 0))
                    {
                        return null;
                    }

                    if (Element.FormalArguments != null && Element.FormalArguments.Length > 0)
                    {
                        // A collect without "with" passes no arguments: the parameters take their defaults.
                        GenesyCore.LoadArguments(Element.FormalArguments, arguments ?? []);
                    }

                    // Checked only after the type and argument tests pass and the arguments are
                    // loaded.
                    if (!IsAvailable())
                    {
                        return null;
                    }

                    // Still null only when the exact-match path was taken, since the simple-type
                    // path has already resolved it.
                    if (typeNode == null)
                    {
                        typeNode = elementType.ResolveSingleNode();
                    }

                    // For a simple type the listener gets no type information; otherwise it is
                    // tied to the requested type and its resolved node.
                    if (isSimpleType)
                    {
                        GenesyContext.Current.OutputListener = GenesyCore.CreateOutputListener(null, null, null, null, GenesyOutputReason.None);
                    }
                    else
                    {
                        GenesyContext.Current.OutputListener = GenesyCore.CreateOutputListener(null, elementType, null, typeNode, GenesyOutputReason.None);
                    }

                    GenesyContext.Current.OutputListener.OutputReason = GenesyOutputReason.Collector;
                    // The body sees the requested type as a read-only "out" parameter, created if
                    // absent.
                    GenesyContext.Current.SetParameterValue("out", elementType, typeNode, GenesyParameterFlags.ReadOnly, GenesyParameterCreation.CreateIfNotExists);
                    GenesyExecutionResult executionResult = Element.Execute(GenesyExecuteRequest.None);

                    // Continue is false only when the body ends with Break; Nodes are whatever the
                    // listener's container gathered.
                    return new GenesyCollectResult
                    {
#pragma warning disable CS0618
                        Nodes = GenesyContext.Current.OutputListener.Container.Nodes(),
#pragma warning restore CS0618
                        Continue = (executionResult != GenesyExecutionResult.Break)
                    };
                }
            }
            finally
            {
                // Runs on every exit path, the early null returns included, so the counter never
                // stays raised.
                _isCollecting--;
            }
        }

        /// <summary>
        /// Makes Collect return null until the matching EndCollect; pairs may nest.
        /// </summary>
        public void BeginCollect()
        {
            _isCollecting++;
        }

        public void EndCollect()
        {
            _isCollecting--;
        }

        public int Priority
        {
            get { return Element.Priority; }
        }

        int IGenesyCollector.Order
        {
            get { return Order; }
        }
    }
}
