/*
 * Implements the priority declaration, which does nothing at execution time. Its effect comes
 * during Initialize, which writes the parsed value into the parent element's Priority.
 */
using Genesy.Core.Expression;
using Genesy.Nodes;

namespace Genesy.Core
{
    public sealed class GenesyPriority : GenesyElement
    {
        public int Value;

        protected override GenesyExecutionResult ExecuteWork(GenesyExecuteRequest request)
        {
            return GenesyExecutionResult.Normal;            
        }

        protected override void LoadChildren(ParserNet.DeriveNode node, GenesyParser parser)
        {
            switch ((GenesySymbol)node.SymbolId)
            {
                case GenesySymbol.ElementPriority:
                    
                    // The token's first character is dropped before matching. hi maps to
                    // int.MinValue and low to int.MaxValue. Any other text is parsed as an
                    // integer, so non-numeric text makes int.Parse throw.
                    var p = node.Text.Substring(1);

                    switch (p)
                    {
                        case "hi":
                            Value = int.MinValue;
                            break;

                        case "low":
                            Value = int.MaxValue;
                            break;

                        default:
                            Value = int.Parse(p);
                            break;
                    }
                    break;
            }

            // The base is called for every child, including the priority token itself.
            base.LoadChildren(node, parser);
        }

        protected internal override void Initialize(GenesyElementInitFlags step)
        {
            // The parent must be a block, define, transform or on element; anything else raises a
            // semantic exception.
            if (!(Parent is GenesyBlock) && !(Parent is GenesyDefine) && !(Parent is GenesyTransform) && !(Parent is GenesyOn))
                throw new GenesySemanticException("Priority declaration is valid only inside a define, transform or block element.", this);

            Parent.Priority = Value;

            base.Initialize(step);
        }

        public override GenesyElementClass Class
        {
            get { return GenesyElementClass.Definition | GenesyElementClass.NoInline; }
        }

        public override void ToString(IndentTextWriter result, string format)
        {
            result.Write("priority (");

            // The extreme values are written back as hi and low, so the keywords survive a round
            // trip.
            if (Value == int.MinValue)
                result.Write("hi");
            else if (Value == int.MaxValue)
                result.Write("low");
            else
                result.Write(Value);

            result.WriteLine(")");
        }
    }
}
