/*
 * Implements the inherit instruction. Parsing records a type reference. Execution copies every
 * component of each element node that the reference resolves to onto the element node currently in
 * context, and marks each copy as inherited.
 */
using Genesy.Nodes;
using System;
using System.Linq;

namespace Genesy.Core
{
    public sealed class GenesyInherit : GenesyElement
    {
        public GenesyReference Reference;

        protected override void LoadChildren(ParserNet.DeriveNode node, GenesyParser parser)
        {
            switch ((GenesySymbol)node.SymbolId)
            {
                case GenesySymbol.ElementReference:
                    // The reference is parsed in Type mode, and the result is stored as the single
                    // inheritance source.
                    Reference = parser.ParseReference(this, node, GenesyParseReferenceMode.Type);
                    break;
                default:
                    base.LoadChildren(node, parser);
                    break;
            }
        }

        protected override GenesyExecutionResult ExecuteWork(GenesyExecuteRequest request)
        {
            var runtimeNode = GenesyContext.Current.ContextNode as GenesyElementNode;

            // Resolved nodes that are not element nodes are dropped by OfType. Level is raised by
            // one, so a component found at level 0 on the source is appended at level 1. The
            // source instance is passed along so each copied component keeps a link to where it
            // came from.
            foreach (GenesyElementNode referenceInstance in Reference.ResolveNodes(GenesyResolveFlags.SimpleNameSingle).OfType<GenesyElementNode>())
                foreach (var component in referenceInstance.Components(true, false))
                    runtimeNode.AppendComponent(component.Component, component.Environment, component.Deep, component.Level + 1,
                        component.Sequence, component.Order, GenesyElementNodeComponentType.Inherit, referenceInstance);


            return GenesyExecutionResult.Normal;
        }

        public override void ToString(Nodes.IndentTextWriter result, string format)
        {
            result.Write("inherit ");
            Reference.ToString(result, format);
            if (format != "H")
                result.Write(';');
        }

        public override GenesyElementClass Class
        {
            get { return GenesyElementClass.Structure | GenesyElementClass.Feature | GenesyElementClass.NoInline; }
        }
    }
}
