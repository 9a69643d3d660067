/*
 * Base for output listeners. Out flattens every non-string sequence, converts each item to the
 * output type through GenesyCore.LoadValue, and passes non-null results to OutWork, which
 * subclasses extend; the default reports the value to the execution control. The output type node
 * is resolved lazily and cached, and changing the type or the environment clears that cache.
 */
using System.Collections;
using System.Collections.Generic;
using Talnovia.ServiceModel;
using Parser.Library;
using Genesy.Nodes;

namespace Genesy.Core
{
    public abstract class GenesyOutputListener : ServiceObject
    {
        protected GenesyReference _outputType;
        protected GenesyEnvironment _outputTypeEnvironment;
        protected INode _outputTypeNode;
        protected bool? _outputTypeIsString;
        protected GenesyOutputReason _outputReason;

        protected virtual NodeParentDisposition GetParentDisposition(NodeParentDisposition requestedParentDispositon)
        {
            if (requestedParentDispositon == NodeParentDisposition.Metadata)
            {
                //Collector results might not be 'real' content, so it's not added to the context node
                if (_outputReason == GenesyOutputReason.Collector ||
                    _outputReason == GenesyOutputReason.Filter ||
                    _outputReason == GenesyOutputReason.Function ||
                    _outputReason == GenesyOutputReason.Transform)
                    return NodeParentDisposition.Shared;
            }

            return requestedParentDispositon;
        }

        public void Out(object value, NodeParentDisposition parentDispositon)
        {
            // Applied again at each level of flattening; this does no harm, because only Metadata
            // is ever mapped and the result is never Metadata.
            parentDispositon = this.GetParentDisposition(parentDispositon);

            // Strings count as single values; for example an output of "a" together with a list of
            // 1 and 2 reaches LoadValue as "a", 1 and 2.
            if (value is IEnumerable && (value is string) == false)
            {
                foreach (var t in (IEnumerable)value)
                    this.Out(t, parentDispositon);
            }
            else
            {
                // Values that convert to null are dropped without reaching OutWork.
                var tvalue = GenesyCore.LoadValue(value, this.OutputType, this.OutputTypeNode);
                if (tvalue != null)
                    this.OutWork(tvalue, parentDispositon);
            }
        }

        protected virtual void OutWork(object value, NodeParentDisposition parentDispositon)
        {
            GenesyContext.Current.ExecutionControl.Output((IGenesyOutputListener)this, value);
        }


        public GenesyReference OutputType 
        {
            get
            {
                return _outputType;
            }
            set
            {
                // Setting the same reference keeps the cached node; a new type also clears
                // _outputTypeIsString.
                if (_outputType == value)
                    return;

                _outputType = value;
                _outputTypeIsString = null;
                _outputTypeNode = null;
            }
        }

        public INode OutputTypeNode 
        {
            get
            {
                // Resolved on first read; a result of null is tried again on the next read, while
                // a node set directly stays until the type or environment changes.
                if (_outputTypeNode == null && _outputType != null)
                    _outputTypeNode = _outputType.ResolveSingleNode(this.OutputTypeEnvironment);

                return _outputTypeNode;
            }
            set
            {
                _outputTypeNode = value;
            }
        }

        public GenesyOutputReason OutputReason
        {
            get
            {
                return _outputReason;
            }
            set
            {
                _outputReason = value;
            }
        }

        public GenesyEnvironment OutputTypeEnvironment
        {
            get
            {
                return _outputTypeEnvironment;
            }
            set
            {
                if (_outputTypeEnvironment == value)
                    return;

                _outputTypeEnvironment = value;
                _outputTypeNode = null;
            }
        }

        public object ReturnValue
        {
            get;
            set;
        }
    }
}
