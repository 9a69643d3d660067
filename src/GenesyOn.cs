/*
 * Implements the on container, which records optional global and local modifiers and a target
 * reference. When executed while it is not the context element, it does not run its content.
 * Instead it registers itself, together with a snapshot of the current context, as a dynamic
 * component of the active block's output element node. When it is the context element, its content
 * runs through the container base.
 */
using Genesy.Nodes;
using ParserNet;

namespace Genesy.Core
{
    public sealed class GenesyOn : GenesyContainer, IGenesyElementExtension
    {
        public GenesyReference Target;        
        public GenesyOnModifier Modifiers;

        /// <summary>
        /// Returns the position one column past the end of the last parse child, or the parse
        /// node's own end when it has no children.
        /// </summary>
        public TextPositionInfo GetExtension()
        {
            if (_parseNode.Children.Count > 0)
                return _parseNode.Children[_parseNode.Children.Count - 1].TextEnd.AddColumns(1);

            return _parseNode.TextEnd;
        }

        protected override GenesyExecutionResult ExecuteWork(GenesyExecuteRequest request)
        {
            if (GenesyContext.Current.ContextElement == this)
            {
                return base.ExecuteWork(request);
            }
            else
            {
                var runtimeNode = GenesyContext.Current.ActiveBlock.OutputNode as GenesyElementNode;

                // When the active block's output node is not an element node, registration is
                // skipped without an error.
                if (runtimeNode != null)
                    runtimeNode.AppendDynamicComponent(this, GenesyContext.Current.CreateSnapshot(null, null, GenesyContextSnapeshotFlags.None));
            }

            return GenesyExecutionResult.Normal;
        }

        protected override void LoadChildren(DeriveNode node, GenesyParser parser)
        {
            switch ((GenesySymbol)node.SymbolId)
            {
                case GenesySymbol.OnModifier:
                    switch (node.Text)
                    {
                        case "global":
                            // Modifiers are combined with OR, so both global and local can be set,
                            // and ToString then writes both.
                            Modifiers |= GenesyOnModifier.Global;                            
                            break;
                        case "local":
                            Modifiers |= GenesyOnModifier.Local;
                            break;                       
                        // Unknown modifier text is ignored rather than rejected.
                        default:
                            break;
                    }
                    break;

                case GenesySymbol.ElementReference:
                    Target = parser.ParseReference(this, node, GenesyParseReferenceMode.Auto);
                    break;                
                default:
                    base.LoadChildren(node, parser);
                    break;
            }
        }

        public bool IsGlobal
        {
            get { return (Modifiers & GenesyOnModifier.Global) != GenesyOnModifier.None; }
        }


        public bool IsLocal
        {
            get { return (Modifiers & GenesyOnModifier.Local) != GenesyOnModifier.None; }
        }


        public override void ToString(Nodes.IndentTextWriter result, string format)
        {
            result.Write("on ");
            
            if (IsGlobal)
                result.Write("global ");

            if (IsLocal)
                result.Write("local ");
            
            Target.ToString(result, format);

            FormatBlock(result, format, false);
        }

        public override GenesyElementClass Class
        {
            get { return GenesyElementClass.Definition | GenesyElementClass.Inline; }
        }
    }
}
