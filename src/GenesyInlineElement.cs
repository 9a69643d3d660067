/*
 * Groups an element with an environment and a context node in one record.
 */
using System;
using Genesy.Nodes;

namespace Genesy.Core
{
    public class GenesyInlineElement
    {
        public GenesyElement Element;
        public GenesyEnvironment Environment;
        public INode ContextNode;
    }
}
