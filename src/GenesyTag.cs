/*
 * Implements the tag and untag instructions, which attach tags to target nodes or remove them. The
 * targets are the nodes that an optional on reference resolves to, or otherwise the active block's
 * output node. Tagging resolves each listed tag to nodes and appends each of them to every target,
 * or records it as a static tag of the target's main component. Untagging passes each tag
 * reference to every target's RemoveTags. The local and static modifiers are parsed as bit flags.
 */
using Genesy.Nodes;
using System;
using System.Collections.Generic;

namespace Genesy.Core
{
    public class GenesyTag : GenesyElement
    {
        public GenesyTagModifier Modifiers;
        public GenesyTagMode Mode;
        public GenesyReference Target;
        public GenesyReference[] Tags;
        
        public override void ToString(Nodes.IndentTextWriter result, string format)
        {
            // Any mode other than Tag is written as untag.
            if (Mode == GenesyTagMode.Tag)
                result.Write("tag ");
            else
                result.Write("untag ");

            // Modifiers are always written local before static, whatever order they were parsed
            // in.
            if (IsLocal)
                result.Write("local ");

            if (IsStatic)
                result.Write("static ");

            if(Target != null)
            {
                result.Write("on ");
                Target.ToString(result, format);
                result.Write(' ');
            }

            // Tags are written separated by commas, e.g. tag on x a, b;.
            if(Tags != null && Tags.Length > 0)
            {
                for(int i = 0; i < Tags.Length; i++)
                {
                    if (i > 0)
                        result.Write(", ");

                    Tags[i].ToString(result, format);
                }
            }

            if (format != "H")
                result.Write(';');
        }


        protected override void LoadChildren(ParserNet.DeriveNode node, GenesyParser parser)
        {        
            switch((GenesySymbol)node.SymbolId)
            {
                case GenesySymbol.TagMode:
                    // The tag and untag keywords set the mode; any other text throws
                    // NotSupportedException, as it also does for modifiers.
                    switch(node.Text)
                    {
                        case "tag":
                            Mode = GenesyTagMode.Tag;
                            break;
                        case "untag":
                            Mode = GenesyTagMode.Untag;
                            break;           

                        default:
                            throw new NotSupportedException();
                    }
                    break;
                case GenesySymbol.TagModifier:
                    switch (node.Text)
                    {
                        case "local":
                            Modifiers |= GenesyTagModifier.Local;
                            break;
                       
                        case "static":
                            Modifiers |= GenesyTagModifier.Static;                            
                            break;                        
                        
                        default:
                            throw new NotSupportedException();
                    }
                    break;

                case GenesySymbol.TagTarget:
                    // The target reference is the first child of the on clause.
                    Target = parser.ParseReference(this, node.Children[0], GenesyParseReferenceMode.Auto);
                    break;
                    
                case GenesySymbol.ElementReferenceList:
                    Tags = parser.ParseReferenceList(this, node, GenesyParseReferenceMode.Auto);
                    break;

                default:
                    base.LoadChildren(node, parser);
                    break;
            }
        }

        protected internal override void Initialize(GenesyElementInitFlags step)
        {
            // The target and the tags are initialized only when they were parsed.
            if (Target != null)
                Target.Initialize(step);

            if(Tags != null && Tags.Length > 0)
            {
                foreach (var p in Tags)
                    p.Initialize(step);
            }

            base.Initialize(step);
        }

        protected override GenesyExecutionResult ExecuteWork(GenesyExecuteRequest request)
        {
            IEnumerable<INode> targets;

            // Without an on clause, the single target is the active block's output node.
            if (Target == null)
                targets = System.Extension.SingleEnumerable.Create<INode>(GenesyContext.Current.ActiveBlock.OutputNode);
            else
                targets = Target.ResolveNodes(GenesyResolveFlags.SimpleNameSingle);

            // The loops nest tag, then resolved tag node, then target. For example, one tag that
            // resolves to two nodes, applied to three targets, gives six appends or static
            // records.
            if (Mode == GenesyTagMode.Tag)
            {
                foreach (var tag in Tags)
                {
                    // Each tag is resolved with SimpleNameSingle, and it is the resolved nodes,
                    // not the reference itself, that get attached.
                    foreach (var t in tag.ResolveNodes(GenesyResolveFlags.SimpleNameSingle))
                    {
                        foreach (var node in targets)
                        {                         
                            // A static tag is recorded against the main component of the element
                            // node rather than the node itself, and is skipped when the node is not
                            // an element node or has no main component.
                            if (IsStatic)
                            {
                                var instance = node as GenesyElementNode;

                                if (instance?.MainComponent != null)
                                    GenesyContext.Current.AddStaticTag(instance.MainComponent.Component, t);
                            }
                            else
                            {
                                node.AppendTag(t);
                            }
                        }
                    }
                }
            }
            else
            {
                // Untagging passes the tag reference straight to RemoveTags without resolving it
                // first, unlike the tag path.
                foreach (var tag in Tags)
                {
                    foreach (var node in targets)
                        node.RemoveTags(tag);
                }
            }

            return GenesyExecutionResult.Normal;
        }

        public override GenesyElementClass Class
        {
            get { return GenesyElementClass.Instruction | GenesyElementClass.NoInline; }
        }

        public bool IsLocal
        {
            get { return (Modifiers & GenesyTagModifier.Local) != GenesyTagModifier.None; }
        }

        public bool IsStatic
        {
            get { return (Modifiers & GenesyTagModifier.Static) != GenesyTagModifier.None; }
        }
    }
}
