/*
 * Runs a block once for each item of an evaluated value. Inside a block begun for the loop, the
 * expression is evaluated: null runs nothing, and a string or any non-enumerable value counts as a
 * single item. Each item is exposed either as a named parameter or as ThisValue, and LoopItemIndex
 * counts items from zero. The block's result decides whether the loop goes on, stops, or passes
 * the result up.
 */
using Talnovia.ServiceModel;
using Genesy.Core.Expression;
using Genesy.Nodes;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Extension;
using System.Linq;

namespace Genesy.Core
{
    public sealed class GenesyForeach : GenesyElement, IGenesyLocalElementContainer, IGenesyElementExtension
    {
        /// <summary>
        /// Loop variable name without its leading character; ToString writes it back after a '$'.
        /// </summary>
        public string Identifier;
        public GenesyExpression Expression;
        public GenesyBlock Block;

        public ParserNet.TextPositionInfo GetExtension()
        {
            // The extension ends one column past the second-last child, so it stops before the
            // last child.
            if (_parseNode.Children.Count > 1)
            {
                return _parseNode.Children[_parseNode.Children.Count - 2].TextEnd.AddColumns(1);
            }

            return _parseNode.TextEnd;
        }

        protected override void LoadChildren(ParserNet.DeriveNode node, GenesyParser parser)
        {
            switch ((GenesySymbol)node.SymbolId)
            {
                case GenesySymbol.Expression:
                    {
                        Expression = parser.ParseExpression(this, node, GenesyParseExpressionFlags.None);

                        break;
                    }

                case GenesySymbol.BlockOrInstruction:
                    {
                        Block = parser.ParseElement<GenesyBlock>(this, node);
                        // The parsed block records this loop as its owner.
                        Block.Owner = this;
                        break;
                    }

                case GenesySymbol.VariableReference:
                    {
                        // Drops the first character of the variable reference, so "$item" becomes
                        // "item".
                        Identifier = node.Text.Substring(1);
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
            if (Expression != null)
            {
                Expression.Initialize(step);
            }
            if (Block != null)
            {
                Block.Initialize(step);
            }
            base.Initialize(step);
        }

        protected override GenesyExecutionResult ExecuteWork(GenesyExecuteRequest request)
        {
            using (GenesyContext.Current.BeginBlock(this))
            {
                var value = Expression.Evaluate();
                if (value != null)
                {
                    // Strings are enumerable but are treated as one value here, so "abc" runs the
                    // block once rather than three times.
                    IEnumerable enumerable = (value is string) ? null : value as IEnumerable;
                    if (enumerable == null)
                    {
                        enumerable = SingleEnumerable.Create(value);
                    }
                    if (!String.IsNullOrEmpty(Identifier))
                    {
                        // CreateAlways resets the variable to null before the first item. Each
                        // iteration then only updates it through CreateIfNotExists.
                        GenesyContext.Current.SetParameterValue(Identifier, null, null, GenesyParameterFlags.None, GenesyParameterCreation.CreateAlways);
                    }
                    // Zero-based: with three items the block sees 0, 1 and 2. Break, Return or
                    // Error leave the loop before the increment.
                    GenesyContext.Current.LoopItemIndex = 0;
                    foreach (object item in enumerable)
                    {
                        if (!String.IsNullOrEmpty(Identifier))
                        {
                            GenesyContext.Current.SetParameterValue(Identifier, null, item, GenesyParameterFlags.None, GenesyParameterCreation.CreateIfNotExists);
                        }
                        else
                        {
                            GenesyContext.Current.ThisValue = item;
                        }
                        var result = Block.Execute(request);
                        // Break ends only this loop and becomes Normal. Return and Error go to the
                        // caller, and any other result moves on to the next item.
                        if (result == GenesyExecutionResult.Break)
                        {
                            return GenesyExecutionResult.Normal;
                        }
                        if (result == GenesyExecutionResult.Return || result == GenesyExecutionResult.Error)
                        {
                            return result;
                        }
                        GenesyContext.Current.LoopItemIndex++;
                    }
                }
                return GenesyExecutionResult.Normal;
            }
        }

        public override void ToString(IndentTextWriter result, string format)
        {
            result.Write("foreach (");
            if (Identifier != null)
            {
                result.Write('$').Write(Identifier).Write(" in ");
            }
            Expression.ToString(result, format);
            result.Write(')');
            Block.ToString(result, format);
        }

        public override GenesyElementClass Class
        {
            get
            {
                return GenesyElementClass.Instruction | GenesyElementClass.Loop | GenesyElementClass.Block;
            }
        }

        /// <summary>
        /// Elements held directly in the loop body, or an empty sequence when there is no body.
        /// </summary>
        public IEnumerable<GenesyElement> LocalElements()
        {
            IEnumerable<GenesyElement> result = Enumerable.Empty<GenesyElement>();
            if (Block != null)
            {
                result = Block.Content;
            }
            return result;
        }
    }
}
