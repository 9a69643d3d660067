/*
 * Parses a bracketed list of types into the inherited define and writes it back in the same form.
 * Load keeps the parse node, fills Element.Types from the reference-list child and ignores all
 * other children; the base class then names and initializes the define from that list.
 */
using Genesy.Nodes;
using ParserNet;

namespace Genesy.Core
{
    /// <summary>
    ///  List of types
    ///  [ int, uint ] check( x )
    /// { }
    /// </summary>
    public sealed class GenesyMultiTypeReference : GenesyDefineReference
    {

        public override void Load(DeriveNode node, GenesyParser parser)
        {
            _parseNode = node;
            for (int index = 0; index < node.Children.Count; index++)
            {
                DeriveNode child = node.Children[index];
                switch (child.SymbolId)
                {
                    case (int)GenesySymbol.ElementReferenceList:
                        // Each list child replaces Types, so if several appear, the last one wins.
                        this.Element.Types = parser.ParseReferenceList(this.Element, child, GenesyParseReferenceMode.Auto);
                        break;
                    default:
                        break;
                }
            }
        }

        public override void ToString(IndentTextWriter builder, string format)
        {
            builder.Write("[");
            // A null or empty list prints as "[]"; items are separated by ", ", so two types print
            // as "[int, uint]".
            if (this.Element.Types != null && this.Element.Types.Length > 0)
            {
                for (int index = 0; index < this.Element.Types.Length; index++)
                {
                    if (index > 0)
                        builder.Write(", ");

                    this.Element.Types[index].ToString(builder, format);
                }
            }
            builder.Write("]");
        }
    }
}
