/*
 * Executes other elements found through a reference. Each node the reference resolves to is
 * executed in turn, and the instruction always returns Normal.
 */
using Genesy.Nodes;

namespace Genesy.Core
{
    public sealed class GenesyExec : GenesyElement
    {
        /// <summary>
        /// Reference to the elements to run. It is initialized before the base element and is
        /// written after "exec" by ToString.
        /// </summary>
        public GenesyReference Element;
        public GenesyExecModifier Modifiers;

        protected override void LoadChildren(ParserNet.DeriveNode node, GenesyParser parser)
        {
            switch ((GenesySymbol)node.SymbolId)
            {
                case GenesySymbol.ElementReference:
                    Element = parser.ParseReference(this, node, GenesyParseReferenceMode.Auto);
                    break;

                default:
                    base.LoadChildren(node, parser);
                    break;
            }
        }

        protected internal override void Initialize(GenesyElementInitFlags step)
        {
            if (Element != null)
            {
                Element.Initialize(step);
            }

            base.Initialize(step);
        }

        protected override GenesyExecutionResult ExecuteWork(GenesyExecuteRequest request)
        {
            // Passes the Optional flag together with SimpleNameSingle. Each result's Execute is
            // called with no arguments and its outcome is not checked.
            foreach (var e in Element.ResolveNodes(GenesyResolveFlags.Optional | GenesyResolveFlags.SimpleNameSingle))
            {
                e.Execute();
            }

            return GenesyExecutionResult.Normal;
        }

        public override void ToString(IndentTextWriter result, string format)
        {
            result.Write("exec ");
            Element.ToString(result, format);
            // Format "H" leaves out the closing semicolon, as in the other instructions here.
            if (format != "H") { result.Write(';'); }
        }

        public override GenesyElementClass Class
        {
            get
            {
                return GenesyElementClass.Instruction;
            }
        }
    }
}
