/*
 * Takes output and discards it. Its properties just store what is set, and Container is always
 * null, so callers that read output from the container must allow for null.
 */
using System;
using Talnovia.ServiceModel;
using Parser.Library;
using Genesy.Nodes;

namespace Genesy.Core
{
    public class GenesyNullOutputListener : IGenesyOutputListener
    {
        public void Out(object value, NodeParentDisposition parentDispositon)
        {
        }

        public GenesyReference OutputType
        {
            get;
            set;
        }

        public GenesyEnvironment OutputTypeEnvironment
        {
            get;
            set;
        }

        public INode OutputTypeNode
        {
            get;
            set;
        }

        public GenesyOutputReason OutputReason
        {
            get;
            set;
        }

        public Object ReturnValue
        {
            get;
            set;
        }

        public GenesyOutputContainer Container
        {
            get { return null;  }
        }
    }
}
