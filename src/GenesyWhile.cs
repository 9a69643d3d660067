/*
 * A while loop: the condition is evaluated as a bool before each pass, and the body block runs
 * inside a block scope opened on the current context. The context's LoopItemIndex counts passes
 * from 0 and rises only after a pass ends without break, return or error. LocalElements exposes
 * the body's content so that an enclosing when can reach conditional elements inside the loop.
 */
using Genesy.Core.Expression;
using Genesy.Nodes;
using ParserNet;

namespace Genesy.Core
{
    public sealed class GenesyWhile : GenesyElement, IGenesyLocalElementContainer, IGenesyElementExtension
    {
        public GenesyExpression Condition;
        public GenesyBlock Block;


        protected override GenesyExecutionResult ExecuteWork(GenesyExecuteRequest request)
        {
            GenesyExecutionResult result;
            // The block scope is disposed on every exit, including the early returns inside the
            // loop.
            using (GenesyContext.Current.BeginBlock(this, GenesyContextBlockFlags.None))
            {
                // The index is reset on entry, so the third pass sees 2.
                GenesyContext.Current.LoopItemIndex = 0;
                while (Condition.Evaluate<bool>())
                {
                    // Any other result, such as Normal, falls through to the index increment and
                    // the next condition check.
                    result = Block.Execute(request);
                    // Break ends the whole loop normally; continue goes on to the next iteration.
                    if (result == GenesyExecutionResult.Break)
                    {
                        return GenesyExecutionResult.Normal;
                    }
                    else if (result == GenesyExecutionResult.Return || result == GenesyExecutionResult.Error)
                    {
                        // Return and error are passed to the caller unchanged.
                        return result;
                    }
                    GenesyContext.Current.LoopItemIndex++;
                }
            }
            return GenesyExecutionResult.Normal;
        }

        #region IGenesyElementExtension Member

        public TextPositionInfo GetExtension()
        {
            // The extent ends one column past the first child; with no children, the node's own
            // end is used.
            if (_parseNode.Children.Count > 0)
                return _parseNode.Children[0].TextEnd.AddColumns(1);
            else
                return _parseNode.TextEnd;
        }

        #endregion

        public override GenesyElementClass Class
        {
            get { return GenesyElementClass.Instruction | GenesyElementClass.Loop; }
        }
        protected override void LoadChildren(DeriveNode node, GenesyParser parser)
        {
            switch ((GenesySymbol)node.SymbolId)
            {
                case GenesySymbol.BlockOrInstruction:
                    this.Block = parser.ParseElement<GenesyBlock>(this, node);
                    break;
                case GenesySymbol.Expression:
                    this.Condition = parser.ParseExpression(this, node, GenesyParseExpressionFlags.None);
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
                // The condition is marked with DebugBreak after its own initialization, before the
                // body is initialized.
                Condition.Flags |= GenesyExpressionFlags.DebugBreak;
            }
            if (Block != null)
            {
                Block.Initialize(step);
            }
            base.Initialize(step);
        }

        public override void ToString(IndentTextWriter result, string format)
        {
            result.Write("while (");
            Condition.ToString(result, format);
            result.Write(")");
            Block.ToString(result, format);
        }

        public IEnumerable<GenesyElement> LocalElements()
        {
            // Returns an empty sequence when no body was parsed.
            IEnumerable<GenesyElement> elements = Enumerable.Empty<GenesyElement>();
            if (Block != null)
            {
                elements = Block.Content;
            }
            return elements;
        }
    }
}
