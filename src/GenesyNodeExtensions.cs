using System;
using System.Collections.Generic;
using System.Extension;
using System.Linq;
using Genesy.Core.Expression;
using Genesy.Nodes;

namespace Genesy.Core
{
    /// <summary>
    /// Extensions sur les noeuds (tous types). A utiliser si pas possible de l'implémenter directement dans l'interface.
    /// </summary>
    public static class GenesyNodeExtensions
    {
        /// <summary>
        /// Résoud la fonction associé au noeud.
        /// </summary>
        public static IGenesyFunction GetFunction(this INode node, string name)
        {
            if (node is IGenesyFunctionResolver)
                return (node as IGenesyFunctionResolver).ResolveFunction(name, GenesyContext.Current.ContextNode);
            
            return null;
        }

        /// <summary>
        /// Resolves the named transform of the node; the last one appended wins, as in FindBestTransform.
        /// </summary>
        public static GenesyElementNodeTransform GetTransform(this INode node, string name)
        {
            if (node is IGenesyTransformProvider)
                return (node as IGenesyTransformProvider).Transforms().LastOrDefault(a => a.Element.Identifier != null && a.Element.Identifier.Evaluate() == name);

            return null;
        }

        /// <summary>
        /// Resolves the named filter of the node; the last one appended wins.
        /// </summary>
        public static GenesyElementNodeFilter GetFilter(this INode node, string name)
        {
            if (node is GenesyElementNode)
            {
                var element = node as GenesyElementNode;
                element.EnsureComponentsExecuted();
                return element.Filters()?.LastOrDefault(a => a.Element.Identifier != null && a.Element.Identifier.Evaluate() == name);
            }

            return null;
        }
        
        /// <summary>
        /// Does nothing on nodes that are not GenesyElementNode, and the same holds for SetAdopted.
        /// </summary>
        public static void SetCached(this INode node)
        {
            var ge = node as GenesyElementNode;
            if (ge != null) ge.Flags.IsCached = true;
        }

        public static void SetAdopted(this INode node)
        {
            var ge = node as GenesyElementNode;
            if (ge != null) ge.Flags.IsAdopted = true;
        }

        public static void SetSourceComponent(this INode node, INodeComponentInstance componentInstance)
        {
            var gn = node as IGenesyNode;
            if (gn != null) gn.SourceComponent = componentInstance;
        }

        /// <summary>
        /// Enumerates all collectors applicable for this node : for element, it's components, for character, its string value, etc.
        /// Example : (songNode as INode).Collectors ()
        /// </summary>
        public static IEnumerable<IGenesyCollector> Collectors(this INode node)
        {
            // Element nodes supply their own collectors. Every other node gets exactly one
            // child-node collector.
            if (node is GenesyElementNode) return (node as GenesyElementNode).Collectors();

            return SingleEnumerable.Create(new GenesyChildNodeCollector(node));
        }


        /// <summary>
        /// READ collect cache for this node and the context
        /// </summary>        
        public static IEnumerable<INode> ReadCollectCache(
            this INode source,
            GenesyReference elementType, IEnumerable<string> context,
            GenesyCollectFlags flags)
        {
            var ge = source as GenesyElementNode;
            // Returns null, not an empty sequence, when the source is not an element node.
            return ge?.ReadCollectCache(elementType, context, flags);
        }

        /// <summary>
        /// WRITE collect cache for this node and the context
        /// </summary>        
        public static void WriteCollectCache(
            this INode source,
            GenesyReference elementType, IEnumerable<string> context,
            IEnumerable<INode> nodes,
            GenesyCollectFlags flags)
        {
            var ge = source as GenesyElementNode;
            ge?.WriteCollectCache(elementType, context, nodes, flags);
        }
        
        /// <summary>
        /// Ajoute un noeud de tag ŕ la source.
        /// </summary>
        public static void AddComponentTag(this INode node, INode tagNode)
        {
            // Throws NotSupportedException for non-element nodes. It does nothing when there is no
            // main component or the component is not ITaggable.
            var target = node.NodeRequire<GenesyElementNode>();
            var mainComponent = target.MainComponent;
            if (mainComponent != null)
            {
                var taggable = mainComponent.Component as ITaggable;
                taggable?.AppendTag(tagNode);
            }
        }

        /// <summary>
        /// Ajoute un noeud de tag au noeud.
        /// </summary>
        public static void AppendTag(this INode node, INode tagNode)
        {
            node.NodeRequire<IGenesyTaggable>().AppendTag(tagNode);
        }
        
        /// <summary>
        /// Supprime tous les tags.
        /// </summary>
        public static void RemoveTags(this INode node, GenesyReference targetType)
        {
            node.NodeRequire<IGenesyTaggable>().RemoveTags(targetType);
        }
        
        /// <summary>
        /// Retourne tous les tags associés ŕ ce noeud.
        /// </summary>
        public static IEnumerable<INode> Tags(this INode node)
        {
            return node.NodeRequire<IGenesyTaggable>().Tags();
        }

        /// <summary>
        /// Adds unique genesy element to a node. Test for existing uid & merges.
        /// </summary>
        public static void AppendUid(this INode node, GenesyUid element, GenesyEnvironment environment)
        {
            node.NodeRequire<GenesyElementNode>().AppendUid(element, environment);
        }
        
        /// <summary>
        /// Retourne un identifier s'il existe.
        /// </summary>
        public static string Identifier(this INode node)
        {
            // Null when the node does not implement IIdentifier.
            return (node as IIdentifier)?.Identifier();
        }

        /// <summary>
        /// Détecte un cycle créé en inserant le noeud courant dans un nouveau parent.
        /// </summary>
        public static bool IsCircularHierarchy(this INode node, INode newParent)
        {
            // A node cannot be its own parent, and it cannot be placed under one of its own
            // descendants.
            return newParent == node || newParent.Ancestors().Contains(node);
        }

        /// <summary>
        /// Effectue l'action de ce noeud.
        /// </summary>
        public static void Execute(this INode node)
        {
            node.NodeRequire<IExecutable>().Execute();
        }

        /// <summary>
        /// Importe la déclaration de l'élément vers le noeud indiqué.
        /// </summary>
        /// <param name="node">Element a importer</param>
        public static void Import(this INode node, GenesyElementNode contextNode = null)
        {
            // With no target given, the current context node is used, and it must be an element
            // node or this throws.
            contextNode = contextNode ?? GenesyContext.Current.ContextNode.NodeRequire<GenesyElementNode>();

            if (node is GenesyElementNode)
            {
                foreach (var nodeComponentInstance in (node as GenesyElementNode).Components(true, false))
                {
                    // NoRestore keeps the effects of each component in the context after the block
                    // ends.
                    contextNode.ExecuteComponent(nodeComponentInstance, contextNode, GenesyContext.Current.OutputListener,
                                                 GenesyContextBlockFlags.NoRestore | GenesyContextBlockFlags.Import);
                }
            }
        }

        /// <summary>
        /// Détecte si ce noeud doit etre converti pour correspondre ŕ un autre type.
        /// </summary>
        /// <param name="node">Noeud genesy</param>
        /// <param name="targetType">Type ciblé</param>
        public static bool NeedCast(this INode node, GenesyReference targetType)
        {
            // A null target type means no conversion is needed.
            if (targetType == null) return false;
            
            // A Match result of -1 means no match, so a cast is needed.
            return GenesyNodeQuery.Match(node, targetType) == -1;
        }

        public static GenesyReference ContentType(this INode node)
        {
            return (node as GenesyElementNode)?.ContentType();
        }

        public static bool IsStringNode(this INode node)
        {
            var ge = node as GenesyElementNode;
            if (ge != null)
            {
                // Components are loaded first, so the IsString flag is set before it is read.
                ge.EnsureComponents();

                return ge.Flags.IsString;
            }

            return node.Types().Any(a => a.Name == "String");
        }

        public static bool BelongsToCurrentContext(this INode node)
        {
            var ge = node as GenesyElementNode;
            // Non-element nodes, and nodes loaded with no context, count as belonging to the
            // current context.
            return ge == null || (ge._loadedContext == null) || ge._loadedContext == GenesyContext.Current;
        }

        /// <summary>
        /// Comparaison de noeuds basée sur l'identifiant
        /// </summary>        
        public static bool EqualsToNode(this INode node, INode other)
        {
            // Same reference, or both null, counts as equal.
            if (node == other) return true;

            if (node == null || node == null) return false; // NOT equal

            var ge = node as IIdentifier;
            var oe = other as IIdentifier;

            // Two nodes without identifiers are never equal, and neither are two different nodes
            // whose identifiers are both null.
            return ge != null && oe != null && ge.Identifier() != null && ge.Identifier() == oe.Identifier();
        }

        /// <summary>
        /// Demande au noeud de convertir la valeur de l'objet en texte.
        /// </summary>        
        public static string CustomToString(this INode node)
        {
            IGenesyFunction f = (node as IGenesyFunctionResolver)?.ResolveFunction("ToString", null);
            // Returns null when the node resolves no ToString function. Tabs and new lines in the
            // result are kept.
            return f==null ? null : GenesyCore.ExtractText(GenesyCore.Execute(f, null, null), ExtractTextFlags.KeepTab | ExtractTextFlags.KeepNewLine);
        }

        /// <summary>
        /// Détache un noeud de son conteneur parent.
        /// </summary>
        public static void RemoveChild(this INode node, INode childNode)
        {
            (node as GenesyElementNode)?.RemoveChild(childNode, null, -1);
        }

        /// <summary>
        /// Check if "cached" version is still valid.
        /// </summary>        
        public static INode ValidateCache(this INode node)
        {
            var e = node as GenesyElementNode;

            // An invalid element is unloaded but still returned. The caller gets back the same
            // reference.
            if (e != null && !e.IsCacheValid())
            {
                e.Unload(GenesyElementNodeUnloadReason.CacheInvalid);
            }
            return node;
        }

        /// <summary>
        /// Traverse les noeuds parents jusqu'au premier noeud implementant le contexte de resolution.
        /// </summary>        
        public static GenesyResolutionContext GetResolutionContext(this INode node)
        {
            // Starts at the node itself and returns the nearest provider, or null when there is
            // none.
            for (INode n = node; n != null; n = n.Parent)
                if (n is IGenesyResolutionContextProvider)
                    return (n as IGenesyResolutionContextProvider).ResolutionContext;
            return null;
        }


        public static bool IsDefined(this INode node, string elementName, params GenesyDefine[] exceptList)
        {
            // Only composite nodes can define elements.
            if (!(node is ICompositeNode)) return false;

            // Defines in the except list are skipped. Each remaining define's identifier
            // expression is evaluated and compared to the name.
            return (node as ICompositeNode).Components().Select(a => a.Component).OfType<GenesyDefine>()
                .Where(a => !exceptList.Contains(a))
                .Any(a => a.Identifier.Evaluate() == elementName);
        }

        /// <summary>
        /// Vrai si le noeud courant est du contexte. A UTILISER AVEC PRECAUTION
        /// </summary>        
        public static bool IsLocalContext(this INode checkNode)
        {
            return IsLocalContext(checkNode, GenesyContext.Current.ContextNode);
        }

        public static bool IsLocalContext(this INode checkNode, INode contextNode)
        {
            // A node that is not a resolver is tested as null against the active resolvers.
            return checkNode == contextNode || GenesyContext.Current.ActiveResolutionContext.Resolvers.Contains(checkNode as INodeResolver);
        }

        /// <summary>
        /// Casts the node to T or throws NotSupportedException naming the node and the interface.
        /// </summary>
        static T NodeRequire<T>(this INode node) where T : class
        {
            if (node is T) return node as T;
            throw new NotSupportedException(string.Format("Node '{0}' doesn't support '{1}' interface.", node, typeof(T).FullName));
        }
    }
}
