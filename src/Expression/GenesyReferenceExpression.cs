/*
 * Wraps a reference, optionally followed by a block, as an expression. Load fills Reference and
 * Block from the parse node's children, and Initialize passes the step to both before the base.
 * Evaluation takes one of three paths: a parameter lookup when the caller asks for a
 * GenesyParameter, navigation from the current context node for a navigation reference, and the
 * reference's own resolution otherwise.
 */
using System;
using Genesy.Nodes;

using ParserNet;
using Genesy.Nodes.Serialization;

namespace Genesy.Core.Expression
{
    [SerializerOperation(@"
        <If Exist=""Reference"">
        <Case name=""SimpleNameReference"">
            <Append Name=""Reference"" Type=""Element""/>
        </Case>
        <Default>
            Prop ""Reference"" Type=""Element""/>
        </Default>
        </If>
        Prop ""Block""")]
    public sealed class GenesyReferenceExpression : GenesyExpression
    {
        /// <summary>
        /// Only the first constructor sets this; Load passes it to ParseReference.
        /// </summary>
        private GenesyParseReferenceMode _referenceMode;
        public NodeParentDisposition ParentDisposition;

        public GenesyReference Reference;
        public GenesyBlock Block;

        public GenesyReferenceExpression(GenesyParseReferenceMode referenceMode = GenesyParseReferenceMode.Auto)
        {
            _referenceMode = referenceMode;
        }

        public GenesyReferenceExpression(string identifier, GenesyNavigationItemType itemType)
        {
            Reference = new GenesyNavigationReference(identifier, itemType);
        }

        protected override object EvaluateWork(Type requiredType, GenesyExpressionEvalFlags flags)
        {
            var navRef = Reference as GenesyNavigationReference;

            // A GenesyParameter request needs a variable navigation reference, and the parameter
            // is looked up only by the identifier of the path's first item.
            if (requiredType == typeof(GenesyParameter))
            {
                if (navRef == null || !navRef.IsVariable)
                    throw new ArgumentException("Function require a variable reference.");

                return GenesyContext.Current.GetParameter(navRef.Path[0].Identifier);
            }
            
            // Navigation starts at the current context's node and applies Block and
            // ParentDisposition along the path.
            if (navRef != null)
                return GenesyNodeQuery.Navigate(GenesyContext.Current.ContextNode, navRef.Path, Block, GenesyNavigationFlags.None, ParentDisposition);

            if (Block == null)
                return Reference.Resolve(null, GenesyResolveFlags.SimpleNameSingle);
            else
                return Reference.ResolveNodes(null, Block, GenesyResolveFlags.SimpleNameSingle);
        }

        public override void Load(DeriveNode node, GenesyParser parser)
        {
            _parseNode = node;

            foreach (DeriveNode child in node.Children)
                switch ((GenesySymbol)child.SymbolId)
                {
                    case GenesySymbol.Block:
                        Block = parser.ParseElement<GenesyBlock>(_owner, child);
                        Block.OwnerExpression = this;
                        break;

                    case GenesySymbol.ElementReference:
                        Reference = parser.ParseReference(_owner, child, _referenceMode);
                        break;
                }
        }

        public override void Initialize(GenesyElementInitFlags step)
        {
            if (Reference != null)
                Reference.Initialize(step);
            if (Block != null)
                Block.Initialize(step);

            base.Initialize(step);
        }

        public override void ToString(IndentTextWriter builder, string format)
        {
            builder.Write(Reference);
            if (Block != null)
                Block.FormatBlock(builder, format, true);   
        }

        public override bool IsCostant()
        {
            // Constant only when the reference is constant and the block, if present, is constant
            // too.
            if (Block != null && !Block.IsCostant())
                return false;

            return Reference.IsCostant();
        }
    }
}
