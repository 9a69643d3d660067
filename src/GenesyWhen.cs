/*
 * A when block whose condition is either the built-in undefined condition or a custom expression.
 * During Initialize it pushes its condition down onto conditional elements in its content,
 * recursing through local-element containers but stopping at the first conditional element on each
 * path. Base initialization runs afterwards. Conditions that are already present are combined with
 * a logical and, and any other kind of nesting throws a semantic exception.
 */
using Genesy.Core.Expression;
using Genesy.Nodes;
using ParserNet;

namespace Genesy.Core
{
    public sealed class GenesyWhen : GenesyContainer, IGenesyConditionalElement, ILanguageElement, IGenesyLocalElementContainer
    {

        protected override void LoadChildren(DeriveNode node, GenesyParser parser)
        {
            switch ((GenesySymbol)node.SymbolId)
            {
                case GenesySymbol.BuiltInCondiction:
                    // Only "undefined" is a known built-in condition.
                    if (node.Text == "undefined")
                    {
                        ConditionType = GenesyElementConditionType.Undefined;
                    }
                    else
                    {
                        throw new NotImplementedException();
                    }
                    break;
                case GenesySymbol.Expression:
                    Condition = parser.ParseExpression(this, node, GenesyParseExpressionFlags.None);
                    // Parsing an expression sets the condition type to Custom.
                    ConditionType = GenesyElementConditionType.Custom;
                    break;
                default:
                    base.LoadChildren(node, parser);
                    break;
            }
        }

        protected internal override void Initialize(GenesyElementInitFlags step)
        {
            if (Condition != null)
            {
                Condition.Initialize(step);
                // The condition is marked with DebugBreak after its initialization; conditions
                // combined below get the same flag.
                Condition.Flags |= GenesyExpressionFlags.DebugBreak;
            }
            // Propagation starts at this element; since it is excluded as a conditional, its
            // content is walked as a local container.
            PropagateCondition(this);
            base.Initialize(step);
        }


        private void PropagateCondition(GenesyElement element)
        {
            IGenesyConditionalElement conditional = element as IGenesyConditionalElement;
            if (conditional != null && conditional != this)
            {
                // An element without its own condition simply takes this one, including the
                // Undefined type.
                if (conditional.ConditionType == GenesyElementConditionType.None)
                {
                    conditional.Condition = this.Condition;
                    conditional.ConditionType = this.ConditionType;
                }
                else
                {
                    // Both conditions must be custom: an inner when (a) inside when (b) becomes a
                    // && b with the inner condition on the left, while an undefined condition on
                    // either side throws.
                    if (conditional.ConditionType != GenesyElementConditionType.Custom || this.ConditionType != GenesyElementConditionType.Custom)
                    {
                        throw new GenesySemanticException("Nested conditional elements are allowed only if both specify a custom expression condition.", this);
                    }
                    else
                    {
                        conditional.Condition = new GenesyLogicalExpression()
                        {
                            Operator = GenesyLogicalOperator.And,
                            Left = conditional.Condition,
                            Right = this.Condition,
                            Flags = GenesyExpressionFlags.DebugBreak
                        };
                    }
                }
            }
            else
            {
                // Only elements that are not conditional are searched further; the content of a
                // conditional element is not walked from here.
                IGenesyLocalElementContainer container = element as IGenesyLocalElementContainer;
                if (container != null)
                {
                    foreach (GenesyElement localElement in container.LocalElements())
                    {
                        PropagateCondition(localElement);
                    }
                }
            }
        }


        public override void ToString(IndentTextWriter result, string format)
        {
            result.Write("when ");
            if (ConditionType == GenesyElementConditionType.Undefined)
            {
                result.Write(" undefined ");
            }
            else
            {
                // A custom condition prints in parentheses, so Condition must be set in that case.
                result.Write("(");
                Condition.ToString(result, format);
                result.Write(")");
            }
            FormatBlock(result, format, false);
        }

        public override GenesyElementClass Class
        {
            get { return GenesyElementClass.Instruction | GenesyElementClass.Global; }
        }


        #region IGenesyConditionalElement Members

        public GenesyElementConditionType ConditionType { get; set; }

        public GenesyExpression Condition { get; set; }


        /// <summary>
        /// Exposes the content so that an enclosing when can propagate its condition into it.
        /// </summary>
        public IEnumerable<GenesyElement> LocalElements()
        {
            return this.Content;
        }

        #endregion
    }
}
