/*
 * Chooses between two blocks based on a boolean condition. Parsing assigns the first block seen to
 * the true branch and any later one to the false branch. Executing evaluates the condition as bool
 * and returns the chosen block's result, or Normal when the condition is false and there is no
 * else. LocalElements lists the contents of both branches, true branch first.
 */
using Talnovia.ServiceModel;
using Genesy.Core.Expression;
using Genesy.Nodes;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Genesy.Core
{
    public sealed class GenesyIf : GenesyElement, IGenesyLocalElementContainer, IGenesyElementExtension
    {
        public GenesyExpression Condition;
        public GenesyBlock TrueBlock;
        public GenesyBlock FalseBlock;

        public ParserNet.TextPositionInfo GetExtension()
        {
            // The extension ends one column past the first child's end rather than at the end of
            // the whole statement.
            if (_parseNode.Children.Count > 0)
            {
                return _parseNode.Children[0].TextEnd.AddColumns(1);
            }

            return _parseNode.TextEnd;
        }

        protected override void LoadChildren(ParserNet.DeriveNode node, GenesyParser parser)
        {
            switch ((GenesySymbol)node.SymbolId)
            {
                case GenesySymbol.Expression:
                    {
                        Condition = parser.ParseExpression(this, node, GenesyParseExpressionFlags.None);

                        break;
                    }

                case GenesySymbol.BlockOrInstruction:
                    {
                        // A second BlockOrInstruction becomes the else part; any further one
                        // replaces the false block.
                        if (TrueBlock == null)
                        {
                            TrueBlock = parser.ParseElement<GenesyBlock>(this, node);
                        }
                        else
                        {
                            FalseBlock = parser.ParseElement<GenesyBlock>(this, node);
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

        protected internal override void Initialize(GenesyElementInitFlags step)
        {
            if (Condition != null)
            {
                Condition.Initialize(step);
            }
            if (TrueBlock != null)
            {
                TrueBlock.Initialize(step);
            }
            if (FalseBlock != null)
            {
                FalseBlock.Initialize(step);
            }
            base.Initialize(step);
        }

        protected override GenesyExecutionResult ExecuteWork(GenesyExecuteRequest request)
        {
            // TrueBlock is executed without a null check, unlike FalseBlock.
            if (Condition.Evaluate<bool>())
            {
                // The block's result, including Break or Return, is passed up unchanged so that an
                // enclosing element receives it.
                return TrueBlock.Execute(request);
            }
            else if (FalseBlock != null)
            {
                return FalseBlock.Execute(request);
            }
            return GenesyExecutionResult.Normal;
        }

        public override void ToString(IndentTextWriter result, string format)
        {
            result.Write("if ").Write("(");
            this.Condition.ToString(result, format);
            result.Write(')');
            if (TrueBlock != null)
            {
                // Braces keep a following else from binding to an if that ends the true block.
                TrueBlock.FormatBlock(result, format, FalseBlock != null);
            }
            if (FalseBlock != null)
            {
                // "else" always starts on a new line.
                result.WriteLine().Write("else");
                FalseBlock.ToString(result, format);
            }
        }

        public IEnumerable<GenesyElement> LocalElements()
        {
            IEnumerable<GenesyElement> result = Enumerable.Empty<GenesyElement>();
            if (TrueBlock != null)
            {
                result = TrueBlock.Content;
            }
            if (FalseBlock != null)
            {
                // False-branch elements follow the true-branch ones. With only a false block, the
                // result is just its content.
                result = result.Concat(FalseBlock.Content);
            }
            return result;
        }

        public override GenesyElementClass Class
        {
            get
            {
                return GenesyElementClass.Instruction | GenesyElementClass.ControlFlow | GenesyElementClass.Block;
            }
        }
    }
}
