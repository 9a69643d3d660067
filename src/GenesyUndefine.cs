/*
 * Parses an undef instruction from its modifier keywords and the reference that names what to
 * remove. Initialize prepares the reference before base initialization. At execution the active
 * block's output node removes the elements matched by the reference, and IsChildren tells it
 * whether children are included.
 */
using Genesy.Nodes;
using ParserNet;

namespace Genesy.Core
{
    public sealed class GenesyUndefine : GenesyElement
    {
        public GenesyUndefineModifier Modifiers;
        public GenesyReference Reference;

        protected override void LoadChildren(DeriveNode node, GenesyParser parser)
        {
            switch ((GenesySymbol)node.SymbolId)
            {
                case GenesySymbol.UndefineModifier:
                    // Both known keywords can be combined; any other keyword throws
                    // NotSupportedException.
                    switch (node.Text)
                    {
                        case "children":
                            Modifiers |= GenesyUndefineModifier.Children;
                            break;
                        case "type":
                            Modifiers |= GenesyUndefineModifier.Type;
                            break;
                        default:
                            throw new NotSupportedException();
                    }
                    break;
                case GenesySymbol.ElementReference:
                    Reference = parser.ParseReference(this, node, GenesyParseReferenceMode.Auto);
                    break;
                default:
                    base.LoadChildren(node, parser);
                    break;
            }
        }

        public override GenesyElementClass Class
        {
            get { return GenesyElementClass.Instruction | GenesyElementClass.Global; }
        }


        /// <summary>
        /// The reference is initialized before the base element.
        /// </summary>
        protected internal override void Initialize(GenesyElementInitFlags step)
        {
            if (Reference != null)
            {
                Reference.Initialize(step);
            }
            base.Initialize(step);
        }

        protected override GenesyExecutionResult ExecuteWork(GenesyExecuteRequest request)
        {
            if (IsType)
            {
                throw new NotImplementedException();
            }
            else
            {
                // Nothing is removed when the output node is not a GenesyElementNode, and the
                // result is Normal either way.
                GenesyElementNode outputNode = GenesyContext.Current.ActiveBlock.OutputNode as GenesyElementNode;
                if (outputNode != null)
                {
                    outputNode.RemoveElements(Reference, IsChildren);
                }
                return GenesyExecutionResult.Normal;
            }

        }


        public override void ToString(IndentTextWriter result, string format)
        {
            result.Write("undef ");
            if (IsChildren)
                result.Write("children ");
            if (IsType)
                result.Write("type ");
            // Reference must be set before printing, since it is written without a null check;
            // format "H" omits the trailing semicolon.
            Reference.ToString(result, format);
            if (format != "H")
                result.Write(';');
        }

        #region Properties	
        /// <summary>
        /// Each property tests a single bit of Modifiers.
        /// </summary>
        public bool IsChildren
        {
            get
            {
                return (Modifiers & GenesyUndefineModifier.Children) != 0;
            }
        }
        public bool IsType
        {
            get
            {
                return (Modifiers & GenesyUndefineModifier.Type) != 0;
            }
        }
        #endregion
    }
}
