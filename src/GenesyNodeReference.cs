/*
 * Loads a node definition header (its identifier and formal parameters) into the inherited Element
 * and writes it back as text such as node name (a, b). Before the base initialization runs, it
 * marks every parameter as global.
 */
using Genesy.Nodes;
using ParserNet;
using System;

namespace Genesy.Core {
    public sealed class GenesyNodeReference : GenesyDefineReference {

        /// <summary>
        /// _parseNode is set only on the outermost call, because ParameterList children re-enter
        /// Load with the sublist and must not replace it. Each Parameter grows FormalArguments by
        /// one, so parameters accumulate in source order across the recursion.
        /// </summary>
        public override void Load(DeriveNode node, GenesyParser parser) {
            if (_parseNode == null)
                _parseNode = node;

            foreach (var subNode in node.Children) {
                switch ((GenesySymbol)subNode.SymbolId) {
                    case GenesySymbol.Parameter:
                        Array.Resize(ref Element.FormalArguments, Element.FormalArguments == null ? 1 : Element.FormalArguments.Length + 1);
                        Element.FormalArguments[Element.FormalArguments.Length - 1] = parser.ParseElement<GenesyFormalArgument>(Element, subNode);
                        break;

                    case GenesySymbol.Identifier:
                        Element.Identifier = parser.ParseIdentifier(Element, subNode);
                        break;

                    case GenesySymbol.ParameterList:
                        Load(subNode, parser);
                        break;
                }
            }
        }

        public override void Initialize(GenesyElementInitFlags step) {
            // set all parameters as global
            if (Element.FormalArguments != null) {
                foreach (var parameter in Element.FormalArguments)
                    parameter.Modifiers |= GenesyFormalArgumentModifier.Global;
            }

            base.Initialize(step);
        }

        public override void ToString(IndentTextWriter builder, string format) {
            builder.Write("node");
            if (Element.Identifier != null)
                builder.Write(" ").Write(Element.Identifier);
            // An empty parameter list writes no parentheses, exactly like a missing one.
            if (Element.FormalArguments != null && Element.FormalArguments.Length != 0) {
                builder.Write(" (");
                for (var i = 0; i < Element.FormalArguments.Length; i++) {
                    if (i > 0) builder.Write(", ");
                    builder.Write(Element.FormalArguments[i]);
                }
                builder.Write(")");
            }
        }

    }
}
