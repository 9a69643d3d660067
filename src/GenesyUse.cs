/*
 * Executes a use instruction, which either adds a user context or makes resolved nodes available
 * for name resolution. With a context identifier, execution adds the identifier's evaluated value
 * to the current context's user contexts and ignores Element. Otherwise each node resolved from
 * Element is added to the output node's resolution context when local, or to the global resolution
 * context when not. The single modifier appends the node directly when local or through a static
 * resolver when global, and environment copies an element node's type-environment resolvers
 * instead. Initialize sets Global whenever Local is absent.
 */
using Genesy.Nodes;
using ParserNet;

namespace Genesy.Core
{
    public sealed class GenesyUse : GenesyElement
    {
        /// <summary>
        /// The reference to the nodes to bring in; it is used only when Context is null.
        /// </summary>
        public GenesyReference Element;
        /// <summary>
        /// When set, execution adds this identifier's evaluated value to the user contexts instead
        /// of resolving Element.
        /// </summary>
        public GenesyIdentifier Context;
        public GenesyUseModifier Modifiers;

        protected override void LoadChildren(DeriveNode node, GenesyParser parser)
        {
            switch ((GenesySymbol)node.SymbolId)
            {
                case GenesySymbol.ElementReference:
                    Element = parser.ParseReference(this, node, GenesyParseReferenceMode.Auto);
                    break;
                case GenesySymbol.Identifier:
                    Context = parser.ParseIdentifier(this, node);
                    break;
                case GenesySymbol.UseElementModifier:
                    // Modifier keywords accumulate; an unknown keyword throws
                    // NotSupportedException.
                    switch (node.Text)
                    {
                        case "local":
                            Modifiers |= GenesyUseModifier.Local;
                            break;
                        case "global":
                            Modifiers |= GenesyUseModifier.Global;
                            break;
                        case "single":
                            Modifiers |= GenesyUseModifier.Single;
                            break;
                        case "environment":
                            Modifiers |= GenesyUseModifier.Environment;
                            break;
                        default:
                            throw new NotSupportedException();
                    }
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
            if (Context != null)
            {
                Context.Initialize(step);
            }

            // Global is the default, so any use without local becomes global; "use single X" ends
            // up as Single | Global.
            if (!IsLocal)
            {
                this.Modifiers |= GenesyUseModifier.Global;
            }
            base.Initialize(step);
        }


        protected override GenesyExecutionResult ExecuteWork(GenesyExecuteRequest request)
        {
            if (Context != null)
            {
                GenesyContext.Current.UserContexts.Add(Context.Evaluate());

            }
            else
            {
                GenesyElementNode outputNode = GenesyContext.Current.ActiveBlock.OutputNode as GenesyElementNode;
                // If no nodes are resolved, the loop adds nothing.
                foreach (INode node in Element.ResolveNodes(GenesyResolveFlags.Optional | GenesyResolveFlags.SimpleNameSingle))
                {
                    if (IsLocal)
                    {
                        // A local use whose output node is not a GenesyElementNode adds nothing.
                        if (outputNode != null)
                        {
                            // Single takes precedence over environment when both are set, because
                            // it is tested first; the global branch keeps the same order.
                            if (IsSingle)
                            {
                                outputNode.AppendExternalNode(node);
                            }
                            else if (IsEnvironment)
                            {
                                GenesyElementNode nodeElement = node as GenesyElementNode;
                                if (nodeElement != null)
                                {
                                    // Runs before the node's resolvers are read. Only resolvers
                                    // that are element nodes flagged as type environments are
                                    // copied, and non-element nodes contribute nothing.
                                    nodeElement.EnsureComponentsExecuted();
                                    foreach (var element in nodeElement.ResolutionContext.Resolvers.OfType<GenesyElementNode>().Where(a=> a.Flags.IsTypeEnvironment))
                                    {
                                        outputNode.ResolutionContext.Add(element);
                                    }
                                }
                            }
                            else
                            {
                                // The plain form casts each resolved node to INodeResolver, so
                                // every node must implement it or the cast throws.
                                outputNode.ResolutionContext.Add((INodeResolver)node);
                            }
                        }
                    }
                    else
                    {
                        if (IsSingle)
                        {
                            // A global single use wraps the one node in a static resolver instead
                            // of adding the node itself as a resolver.
                            GenesyContext.Current.GlobalResolutionContext.Add(new GenesyStaticNodeResolver([node]));
                        }
                        else if (IsEnvironment)
                        {
                            GenesyElementNode nodeElement = node as GenesyElementNode;
                            if (nodeElement != null)
                            {
                                nodeElement.EnsureComponentsExecuted();
                                foreach (var element in nodeElement.ResolutionContext.Resolvers.OfType<GenesyElementNode>().Where(a=>a.Flags.IsTypeEnvironment))
                                {
                                    GenesyContext.Current.GlobalResolutionContext.Add(element);
                                }
                            }
                        }
                        else
                        {
                            GenesyContext.Current.GlobalResolutionContext.Add((INodeResolver)node);
                        }
                    }
                }
            }
            return GenesyExecutionResult.Normal;
        }

        public override void ToString(IndentTextWriter result, string format)
        {
            result.Write("use ");
            // A context use prints only "use context" and the identifier; modifiers and Element
            // are skipped.
            if (this.Context != null)
            {
                result.Write("context ");
                result.Write(this.Context);
            }
            else
            {
                // After Initialize, a non-local use prints "global " even if the source had no
                // such keyword.
                if (IsLocal)
                    result.Write("local ");
                if (IsGlobal)
                    result.Write("global ");
                if (IsSingle)
                    result.Write("single ");
                if (IsEnvironment)
                    result.Write("environment ");

                Element.ToString(result, format);
            }
            if (format != "H")
                result.Write(';');
        }
        public override GenesyElementClass Class
        {
            get { return GenesyElementClass.Instruction | GenesyElementClass.Global; }
        }
        #region Properties	
        public bool IsGlobal
        {
            get
            {
                return (Modifiers & GenesyUseModifier.Global) != 0;
            }
        }
        public bool IsLocal
        {
            get
            {
                return (Modifiers & GenesyUseModifier.Local) != 0;
            }
        }
        public bool IsSingle
        {
            get
            {
                return (Modifiers & GenesyUseModifier.Single) != 0;
            }
        }
        public bool IsEnvironment
        {
            get
            {
                return (Modifiers & GenesyUseModifier.Environment) != 0;
            }
        }
        #endregion
    }
}
