/*
 * Declares a type environment inside the node currently being output. Outside its own context it
 * creates a GenesyElementNode flagged IsTypeEnvironment under the active block's output node and
 * adds it to that node's resolvers. When it is the ContextElement, its body runs as a container.
 */
using Genesy.Nodes;
using System;

namespace Genesy.Core
{
    public class GenesyEnvironmentDeclaration : GenesyContainer
    {
        protected override GenesyExecutionResult ExecuteWork(GenesyExecuteRequest request)
        {
            if (GenesyContext.Current.ContextElement == this)
            {
                return base.ExecuteWork(request);
            }
            var parentNode = GenesyContext.Current.ActiveBlock.OutputNode as GenesyElementNode;
            if (parentNode != null)
            {
                // Nothing is registered, and Normal is still returned, when the output node is not
                // an element node or no output listener is active.
                if (GenesyContext.Current.OutputListener != null)
                {
                    // The new node gets the current context snapshot and the parent output node.
                    var environmentNode = new GenesyElementNode(this, GenesyContext.Current.CreateSnapshot(), parentNode);
                    environmentNode.Flags.IsTypeEnvironment = true;
                    parentNode.ResolutionContext.Resolvers.Add(environmentNode);
                }
            }
            return GenesyExecutionResult.Normal;
        }

        public override GenesyElementClass Class
        {
            get
            {
                return GenesyElementClass.Structure | GenesyElementClass.Definition | GenesyElementClass.Inline;
            }
        }

        public override void ToString(IndentTextWriter result, string format)
        {
            result.Write("environment");
            FormatBlock(result, format, false);
        }
    }
}
