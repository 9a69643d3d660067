/*
 * Tests whether the nodes or values of a left expression meet an is or has condition against a
 * right expression. With is, every node taken from the left value must match the right reference.
 * With has and a reference on the right, each left node must reach something through that
 * reference. With has and any other right expression, each right value must appear among the left
 * values or nodes. The result is true only if no check failed and at least one left item was
 * examined.
 */
using System;
using System.Linq;
using Genesy.Nodes;

using ParserNet;

namespace Genesy.Core.Expression
{
    /// <summary>
    /// Represents a runtime type expression that can be used to check if an expression is of a specific type or has specific properties.
    /// </summary>
    public sealed class GenesyTypeCheckExpression : GenesyBooleanExpression
    {
        /// <summary>
        /// Load sets this by OR-ing in the flag for each operator symbol, while evaluation compares
        /// it for equality with Is or Has.
        /// </summary>
        public GenesyTypeCheckOperator Operator;

        public GenesyTypeCheckExpression()
        {
        }

        public GenesyTypeCheckExpression(GenesyExpression left, GenesyTypeCheckOperator op, GenesyExpression right)
        {
            Left = left;
            Right = right;
            Operator = op;
        }

        protected override bool EvaluateBool()
        {
            object valLeft = Left.Evaluate();
            // A null left value fails both operators before the right side is looked at.
            if (valLeft == null)
                return false;

            GenesyReferenceExpression refExpRight = Right as GenesyReferenceExpression;
            // Set whenever a left item is examined. It becomes the result, so an empty left list
            // gives false rather than true.
            bool evaluated = false;

            if (Operator == GenesyTypeCheckOperator.Is)
            {
                foreach (INode node in GenesyCore.ExtractNodes(valLeft))
                {
                    evaluated = true;
                    // Right is a reference expression here because Initialize throws for an is
                    // check otherwise.
                    if (GenesyNodeQuery.IsMatch(node, refExpRight.Reference) == false)
                        return false;
                }
            }

            if (Operator == GenesyTypeCheckOperator.Has)
            {
                if (refExpRight != null)
                {
                    foreach (INode node in GenesyCore.ExtractNodes(valLeft))
                    {
                        evaluated = true;
                        GenesyNavigationReference navReference = refExpRight.Reference as GenesyNavigationReference;

                        if (navReference != null)
                        {
                            // The navigation reference is followed from the left node itself with
                            // global lookup disabled. A single node with an empty result fails the
                            // whole check.
                            if (GenesyNodeQuery.Navigate(node, navReference.Path, null,GenesyNavigationFlags.NoGlobal, NodeParentDisposition.Child).IsEmpty)
                                return false;
                        }
                        else
                        {
                            // Any other reference kind is matched against the node's direct
                            // children only.
                            if (NodeQuery.ChildNodes(node).Any(a => GenesyNodeQuery.IsMatch(a, refExpRight.Reference)) == false)
                                return false;
                        }
                    }
                }
                else
                {
                    object valRight = Right.Evaluate();
                    if (valRight == null)
                        return false;

                    foreach (object val in NodeQuery.ExtractList(valRight))
                    {
                        // A system-typed value is compared by value: each left item is extracted
                        // as the right value's type and compared with object.Equals. One equal
                        // item is enough for that value.
                        if (GenesyCore.GetSystemType(val) != null)
                        {
                            bool match = false;

                            foreach (object src in NodeQuery.ExtractList(valLeft))
                            {
                                evaluated = true;
                                if (object.Equals(GenesyCore.ExtractValue(src, val.GetType()), val))
                                {
                                    match = true;
                                    break;
                                }
                            }

                            if (match == false)
                                return false;
                        }
                        else
                        {
                            // A node value must equal at least one node on the left.
                            var rightNode = GenesyCore.ExtractSingleNode(val);
                            // A right value that is neither system-typed nor a single node is
                            // skipped without affecting the result.
                            if (rightNode != null)
                            {
                                bool match = false;

                                foreach (INode node in GenesyCore.ExtractNodes(valLeft))
                                {
                                    evaluated = true;
                                    if (GenesyNodeEqualityComparer.Instance.Equals(rightNode, node))
                                    {
                                        match = true;
                                        break;
                                    }
                                }

                                if (match == false)
                                    return false;
                            }
                        }
                    }
                }
            }

            return evaluated;
        }

        public override void Load(DeriveNode node, GenesyParser parser)
        {
            _parseNode = node;

            foreach (DeriveNode child in node.Children)
            {
                if (child.SymbolId == (int)GenesySymbol.CompareOperator)
                {
                    switch (child.Text)
                    {
                        case "is":
                            Operator |= GenesyTypeCheckOperator.Is;
                            break;

                        case "has":
                            Operator |= GenesyTypeCheckOperator.Has;
                            break;

                        default:
                            throw new NotSupportedException();
                    }
                }
                else
                {
                    if (Left == null)
                        Left = parser.ParseExpression(_owner, child, GenesyParseExpressionFlags.None);
                    else
                    {
                        GenesyParseExpressionFlags flags = GenesyParseExpressionFlags.None;
                        // The operator child must come before the right operand for this flag to
                        // apply. With has, the right side keeps its navigation reference, so the
                        // navigation branch of EvaluateBool can use it.
                        if (Operator == GenesyTypeCheckOperator.Has)
                            flags = GenesyParseExpressionFlags.KeepNavigationReference;

                        Right = parser.ParseExpression(_owner, child, flags);
                    }
                }
            }

        }

        public override void Initialize(GenesyElementInitFlags step)
        {
            // This check runs before base initialization, so an invalid is expression fails before
            // anything else is initialized.
            if (Operator == GenesyTypeCheckOperator.Is)
            {
                if (!(Right is GenesyReferenceExpression))
                    throw new GenesySemanticException("Right expression must be a member reference expression.", this);
            }

            base.Initialize(step);
        }

        public override void ToString(IndentTextWriter builder, string format)
        {
            Left.ToString(builder, format);
            // The operator is written as its enum name in lower case, so Is prints as is.
            builder.Write(" ").Write(Operator.ToString().ToLower()).Write(" ");
            Right.ToString(builder, format);
        }
    }
}
