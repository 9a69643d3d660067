/*
 * Declares a filter on the node currently being output. When run outside its own context, it
 * appends itself and a snapshot of the current context as a filter on the active block's output
 * node; as the ContextElement, its body runs as a container. Parsing collects modifier keywords, a
 * target reference and an optional identifier, and Initialize makes "children" the target unless
 * "value" was given. The Is* properties each read one bit of Modifiers, and ToString writes them
 * back in a fixed order.
 */
using System;
using Talnovia.ServiceModel;
using Genesy.Nodes;
using ParserNet;
using System.Linq;

namespace Genesy.Core
{
    public sealed class GenesyFilter : GenesyContainer, IGenesyElementExtension
    {
        /// <summary>
        /// Reference to the targeted children. ToString uses it without a null check.
        /// </summary>
        public GenesyReference TargetChild;
        public GenesyFilterModifier Modifiers;
        /// <summary>
        /// Optional name, parsed from the first child of the ElementId node.
        /// </summary>
        public GenesyIdentifier Identifier;

        public TextPositionInfo GetExtension()
        {
            // A trailing block or instruction child is excluded so the extension ends before it;
            // the Count check guards the index of the second-last child.
            if (_parseNode.Children[_parseNode.Children.Count - 1].SymbolId == (int)GenesySymbol.BlockOrInstruction &&
                _parseNode.Children.Count > 1)
            {
                return _parseNode.Children[_parseNode.Children.Count - 2].TextEnd;
            }
            return _parseNode.TextEnd;
        }

        protected override GenesyExecutionResult ExecuteWork(GenesyExecuteRequest request)
        {
            if (GenesyContext.Current.ContextElement == this)
            {
                return base.ExecuteWork(request);
            }
            // If the active output node is not an element node, the filter is dropped and Normal
            // is returned.
            var parentNode = GenesyContext.Current.ActiveBlock.OutputNode as GenesyElementNode;
            if (parentNode != null)
            {
                parentNode.AppendFilter(this, GenesyContext.Current.CreateSnapshot());
            }
            return GenesyExecutionResult.Normal;
        }

        protected internal override void Initialize(GenesyElementInitFlags step)
        {
            // "value" suppresses the default. A filter written with only "value" keeps just that
            // bit, one with neither keyword gets Children, and naming both in the source leaves
            // both bits set.
            if (!IsValue)
            {
                Modifiers |= GenesyFilterModifier.Children;
            }
            if (Identifier != null)
            {
                Identifier.Initialize(step);
            }
            base.Initialize(step);
        }

        protected override void LoadChildren(ParserNet.DeriveNode node, GenesyParser parser)
        {
            switch ((GenesySymbol)node.SymbolId)
            {
                case GenesySymbol.ElementId:
                    Identifier = parser.ParseIdentifier(this, node.Children[0]);
                    break;

                case GenesySymbol.ElementReference:
                    TargetChild = parser.ParseReference(this, node, GenesyParseReferenceMode.Auto);
                    break;

                case GenesySymbol.FilterModifier:
                    {
                        switch (node.Text)
                        {
                            // Modifier and target keywords are OR-ed into one flag set, so
                            // repeated words are harmless; any unknown word throws
                            // NotSupportedException while loading.
                            case "recursive":
                                Modifiers |= GenesyFilterModifier.Recursive;
                                break;

                            case "distinct":
                                Modifiers |= GenesyFilterModifier.Distinct;
                                break;

                            default:
                                throw new NotSupportedException();
                        }

                        break;
                    }

                case GenesySymbol.FilterTarget:
                    {
                        switch (node.Text)
                        {
                            case "children":
                                Modifiers |= GenesyFilterModifier.Children;
                                break;

                            case "value":
                                Modifiers |= GenesyFilterModifier.Value;
                                break;

                            default:
                                throw new NotSupportedException();
                        }

                        break;
                    }

                default:
                    {
                        base.LoadChildren(node, parser);

                        break;
                    }
            }
        }

        public override void ToString(IndentTextWriter result, string format)
        {
            result.Write("filter ");
            // Keywords are written in the order children, value, recursive, distinct, whatever
            // order the source used.
            if (IsChildren)
            {
                result.Write("children ");
            }
            if (IsValue)
            {
                result.Write("value ");
            }
            if (IsRecursive)
            {
                result.Write("recursive ");
            }
            if (IsDistinct)
            {
                result.Write("distinct ");
            }
            // The priority comes after the keywords and before the target reference.
            FormatPriority(result);
            TargetChild.ToString(result, format);
            if (Identifier != null)
            {
                result.Write(" ").Write(Identifier);
            }
            FormatBlock(result, format, false);
        }

        public override GenesyElementClass Class
        {
            get
            {
                return GenesyElementClass.Definition | GenesyElementClass.Inline;
            }
        }

        /// <summary>
        /// After Initialize this is true for every filter that has no value target.
        /// </summary>
        public bool IsChildren
        {
            get
            {
                return (Modifiers & GenesyFilterModifier.Children) != 0;
            }
        }

        public bool IsValue
        {
            get
            {
                return (Modifiers & GenesyFilterModifier.Value) != 0;
            }
        }

        public bool IsRecursive
        {
            get
            {
                return (Modifiers & GenesyFilterModifier.Recursive) != 0;
            }
        }

        public bool IsDistinct
        {
            get
            {
                return (Modifiers & GenesyFilterModifier.Distinct) != 0;
            }
        }
    }
}
