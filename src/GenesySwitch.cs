/*
 * Implements the switch instruction and its when cases. Parsing turns each case condition into a
 * boolean test on a variable named value: a literal becomes an equality comparison, and a
 * reference becomes an is type check. Execution opens a block scope, stores the switch
 * expression's result as a read-only value parameter, and runs, in order, the block of every case
 * whose test is true. LocalElements exposes the content of all case blocks to code that looks up
 * local elements.
 */
using Genesy.Core.Expression;
using Genesy.Nodes;
using ParserNet;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Genesy.Core
{
    /// <summary>
    /// Pairs a case's boolean condition with the block that runs when the condition holds.
    /// </summary>
    public class GenesySwitchCase
    {
        public GenesyExpression Expression;
        public GenesyBlock Block;
    }

    public sealed class GenesySwitch : GenesyElement, IGenesyLocalElementContainer, IGenesyElementExtension
    {
        public GenesySwitchCase[] Cases;
        public GenesyExpression Expression;

        /// <summary>
        /// Returns the position one column past the end of the first parse child, or the parse
        /// node's end when it has no children.
        /// </summary>
        public TextPositionInfo GetExtension()
        {
            if (_parseNode.Children.Count > 0)
                return _parseNode.Children[0].TextEnd.AddColumns(1);

            return _parseNode.TextEnd;
        }

        protected override void LoadChildren(ParserNet.DeriveNode node, GenesyParser parser)
        {
            switch ((GenesySymbol)node.SymbolId)
            {
                case GenesySymbol.SwitchElement:
                    // Each case symbol grows Cases by one and fills the new last slot, so cases
                    // keep their source order.
                    System.Array.Resize(ref Cases, Cases == null ? 1 : Cases.Length + 1);

                    Cases[Cases.Length - 1] = new GenesySwitchCase();

                    foreach (var parseChild in node.Children)
                    {                        
                        switch ((GenesySymbol)parseChild.SymbolId)
                        {
                            case GenesySymbol.BlockOrInstruction:
                                Cases[Cases.Length - 1].Block = parser.ParseElement<GenesyBlock>(this, parseChild);
                                break;

                            case GenesySymbol.Expression:
                                var e = parser.ParseExpression(this, parseChild);

                                // For example, when (3) becomes value == 3, and when (T) becomes
                                // value is T. Any other expression is kept as written and must
                                // evaluate to a boolean.
                                if (e is GenesyLiteralExpression)
                                    e = new GenesyCompareExpression(new GenesyReferenceExpression("value", GenesyNavigationItemType.Variable), GenesyCompareOperator.Equals, e );
                                else if (e is GenesyReferenceExpression)
                                    e = new GenesyTypeCheckExpression(new GenesyReferenceExpression("value", GenesyNavigationItemType.Variable),  GenesyTypeCheckOperator.Is,  e);                    
                                
                                Cases[Cases.Length - 1].Expression = e;
                                break;
                        }
                    }
                    break;

                case GenesySymbol.Expression:
                    Expression = parser.ParseExpression(this, node);
                    break;

                default:
                    base.LoadChildren(node, parser);
                    break;
            }
        }

        protected internal override void Initialize(GenesyElementInitFlags step)
        {
            if (Expression != null)
                Expression.Initialize(step);

            if (Cases != null)
            {
                foreach (var c in Cases)
                {
                    if (c.Block != null)
                        c.Block.Initialize(step);

                    if (c.Expression != null)
                        c.Expression.Initialize(step);
                }
            }

            base.Initialize(step);
        }

        protected override GenesyExecutionResult ExecuteWork(GenesyExecuteRequest request)
        {            
            // The using ends the block scope opened here whenever the switch exits, including the
            // early returns below.
            using (GenesyContext.Current.BeginBlock(this, GenesyContextBlockFlags.None))
            {
                object val = Expression.Evaluate();
                // The result is stored under the name value, which is the name the rewritten case
                // tests refer to.
                GenesyContext.Current.SetParameterValue("value", null, val, GenesyParameterFlags.ReadOnly, GenesyParameterCreation.CreateAlways);
 
                // Matching does not stop at the first true case: every case whose test is true
                // runs, until one of them ends with break, continue, return or error.
                foreach (var c in Cases ?? [])
                {
                    if (c.Expression.Evaluate<bool>())
                    {
                        GenesyExecutionResult result = c.Block.Execute(request);

                        // Return and Error propagate outward. Break and Continue end the switch
                        // with Normal, so a break inside a case does not reach an enclosing loop.
                        if (result == GenesyExecutionResult.Return || result == GenesyExecutionResult.Error)
                            return result;

                        if (result == GenesyExecutionResult.Break || result == GenesyExecutionResult.Continue)
                            return GenesyExecutionResult.Normal;
                    }
                }
            }

            return GenesyExecutionResult.Normal;
        }

        public override void ToString(Nodes.IndentTextWriter result, string format)
        {
            result.Write("switch (");
            Expression.ToString(result, format);
            result.Write(')');

            // Only format F writes the braces and the cases; other formats stop after the switch
            // head.
            if (format == "F")
            {
                result.WriteLine()
                      .Write('{')
                      .WriteLine();

                result.IndentLevel++;

                foreach (var c in Cases ?? [])
                {
                    result.WriteLine().Write("when (");
                    c.Expression.ToString(result, format);
                    result.Write(")");
                    c.Block.ToString(result, format);
                }

                result.IndentLevel--;

                result.WriteLine()
                  .Write('}')
                  .WriteLine();

            }
        }

        public override GenesyElementClass Class
        {
            get { return GenesyElementClass.Instruction | GenesyElementClass.ControlFlow | GenesyElementClass.Block; }
        }


        /// <summary>
        /// Concatenates the content of each case block in case order, giving an empty sequence when
        /// there are no cases.
        /// </summary>
        public IEnumerable<GenesyElement> LocalElements()
        {
            IEnumerable<GenesyElement> result = Enumerable.Empty<GenesyElement>();

            if (Cases != null)
            {
                foreach (var c in Cases)
                {
                    if( c.Block != null)
                        result = result.Concat(c.Block.Content);
                }
            }

            return result;
        }
    }
}
