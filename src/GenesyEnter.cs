/*
 * Runs a block of instructions against the nodes found through a reference. In direct mode each
 * resolved node is entered at once: a block is begun, the node becomes ThisValue, an output
 * listener made for that node is installed, and the container body runs. In other cases the
 * element attaches itself, with a snapshot of the current context, as a secondary component of
 * each resolved element node. When it later runs as the current ContextElement, it executes its
 * body as a plain container.
 */
using Talnovia.ServiceModel;
using Genesy.Nodes;
using System;
using System.Linq;

namespace Genesy.Core
{
    public sealed class GenesyEnter : GenesyContainer
    {
        /// <summary>
        /// Reference to the nodes to enter. It is resolved with SimpleNameSingle on every
        /// execution.
        /// </summary>
        public GenesyReference Reference;
        public GenesyEnterModifier Modifiers;

        protected override GenesyExecutionResult ExecuteWork(GenesyExecuteRequest request)
        {
            // Direct mode skips both the ContextElement check and the deferral. It discards the
            // body's result for each node and always returns Normal.
            if (IsDirect)
            {
                foreach (var node in Reference.ResolveNodes(GenesyResolveFlags.SimpleNameSingle))
                {
                    // The using disposes each node's block after its body runs, before the next
                    // node is entered.
                    using (GenesyContext.Current.BeginBlock(this))
                    {
                        GenesyContext.Current.ThisValue = node;
                        GenesyContext.Current.OutputListener = GenesyCore.CreateOutputListener(node);

                        base.ExecuteWork(request);
                    }
                }
                return GenesyExecutionResult.Normal;
            }
            // When this element is already the current ContextElement, the body runs directly
            // instead of being attached again.
            if (GenesyContext.Current.ContextElement == this)
            {
                return base.ExecuteWork(request);
            }

            // Only GenesyElementNode results can take components, so other resolved nodes are
            // skipped here. The direct path above enters them anyway.
            foreach (var node in Reference.ResolveNodes(GenesyResolveFlags.SimpleNameSingle).OfType<GenesyElementNode>())
            {
                node.AppendComponent(this, GenesyContext.Current.CreateSnapshot(), GenesyElementNodeComponentType.Secondary);
            }
            return GenesyExecutionResult.Normal;
        }

        protected internal override void Initialize(GenesyElementInitFlags step)
        {
            if (Reference != null)
            {
                Reference.Initialize(step);
            }

            base.Initialize(step);
        }

        public override GenesyElementClass Class
        {
            get
            {
                return GenesyElementClass.Instruction | GenesyElementClass.NoInline;
            }
        }

        protected override void LoadChildren(ParserNet.DeriveNode node, GenesyParser parser)
        {
            switch ((GenesySymbol)node.SymbolId)
            {
                case GenesySymbol.EnterModifier:
                    {
                        switch (node.Text)
                        {
                            case "direct":
                                // "direct" is the only accepted modifier; any other modifier text
                                // throws NotSupportedException while loading.
                                Modifiers |= GenesyEnterModifier.Direct;
                                break;

                            default:
                                throw new NotSupportedException();
                        }
                        break;
                    }

                case GenesySymbol.ElementReference:
                    {
                        Reference = parser.ParseReference(this, node, GenesyParseReferenceMode.Auto);

                        break;
                    }

                default:
                    {
                        base.LoadChildren(node, parser);

                        break;
                    }
            }
        }

        public bool IsDirect
        {
            get
            {
                return (Modifiers & GenesyEnterModifier.Direct) != 0;
            }
        }

        public override void ToString(IndentTextWriter result, string format)
        {
            result.Write("enter ");

            if (IsDirect)
            {
                result.Write("direct ");
            }

            result.Write("(");
            // Reference is used here without a null check. It is always written in parentheses.
            Reference.ToString(result, format);
            result.Write(")");

            FormatBlock(result, format, false);
        }
    }
}
