/*
 * Evaluates and prints a binary arithmetic expression. Load reads the parse node's children as
 * alternating operands and operator symbols, and folds longer chains into nested left operands so
 * that each node holds one operator. Evaluation picks integer or decimal arithmetic from the
 * runtime type of the left value and converts the right value to match. When the left value is a
 * string and the operator is addition, it concatenates instead. ToString writes the tree back
 * fully parenthesised.
 */
using System;
using Genesy.Nodes;

using ParserNet;
using Genesy.Nodes.Serialization;

namespace Genesy.Core.Expression
{
    [SerializerOperation("Operator", SerializerOperationMode.Attribute)]
    public sealed class GenesyMathExpression : GenesyBinaryExpression
    {
        public GenesyMathOperator Operator;

        protected override object EvaluateWork(Type requiredType, GenesyExpressionEvalFlags flags)
        {
            var left = Left.Evaluate();
            Type tpLeft = left != null ? left.GetType() : null;
            // The left value's runtime type is passed to the right operand's evaluation, so the
            // right side is asked for a value of the same kind. A null left value passes no type.
            var right = Right.Evaluate(null, tpLeft, GenesyExpressionEvalFlags.None);

            if (left is string && Operator == GenesyMathOperator.Add)
                return ((string)left + (string)right);

            if (left is Int64 || left is int || left is short)
            {
                // Short, int and long values all widen to Int64. The right value goes through
                // Convert.ToInt64, so a right-hand double such as 2.6 becomes 3 before the
                // operation.
                Int64 lv = Convert.ToInt64(left);
                Int64 rv = Convert.ToInt64(right);

                switch (Operator)
                {
                    case GenesyMathOperator.Add:
                        return lv + rv;

                    case GenesyMathOperator.Multiply:
                        return lv * rv;

                    case GenesyMathOperator.Divide:
                        // Integer division truncates toward zero: 7 / 2 gives 3 and -7 / 2 gives
                        // -3. A zero divisor throws DivideByZeroException.
                        return lv / rv;

                    case GenesyMathOperator.Subtract:
                        return lv - rv;

                    case GenesyMathOperator.Module:
                        return lv % rv;
                }
            }

            // Float and double operands are computed in decimal, so the result is a decimal even
            // when both inputs were doubles. This branch has no Module case, so mod on these types
            // reaches the unsupported report.
            if (left is decimal || left is float || left is double)
            {
                decimal lv = Convert.ToDecimal(left);
                decimal rv = Convert.ToDecimal(right);

                switch (Operator)
                {
                    case GenesyMathOperator.Add:
                        return lv + rv;

                    case GenesyMathOperator.Multiply:
                        return lv * rv;

                    case GenesyMathOperator.Divide:
                        return lv / rv;

                    case GenesyMathOperator.Subtract:
                        return lv - rv;
                }
            }

            // Reached for any other left type, for a null left value, or for an operator with no
            // case in its branch. The error is raised through the execution control, and null is
            // returned after it.
            GenesyContext.Current.ExecutionControl.Exception(new GenesyRuntimeException($"{Operator} operator is not supported."));
            return null;
        }

        /// <summary>
        /// The children alternate operand, operator, operand, with operands at even positions. A
        /// chain such as "a - b + c" is nested to the left as (a - b) + c.
        /// </summary>
        public override void Load(DeriveNode node, GenesyParser parser)
        {
            _parseNode = node;
            int childNo = 0;
            GenesyMathExpression cur = this;
            // Keeps the operator that was current before the latest operator symbol overwrote it.
            // The fold needs it because, by the time the third operand arrives, this node already
            // holds the later operator.
            GenesyMathOperator previousOperator = GenesyMathOperator.Unknown;

            foreach (DeriveNode child in node.Children)
            {
                if (childNo % 2 == 0)
                {
                    if (cur.Left == null)
                        cur.Left = parser.ParseExpression(_owner, child, GenesyParseExpressionFlags.None);
                    else if (cur.Right == null)
                        cur.Right = parser.ParseExpression(_owner, child, GenesyParseExpressionFlags.None);
                    else
                    {
                        // From the third operand on, both operands so far move into a new left
                        // node with the operator read before the last one, which stays on this
                        // node.
                        GenesyMathExpression newExp = new GenesyMathExpression();

                        newExp.Owner = cur.Owner;
                        newExp.Left = cur.Left;
                        newExp.Right = cur.Right;
                        newExp.Operator = previousOperator;
                        cur.Left = newExp;
                        cur.Right = parser.ParseExpression(_owner, child, GenesyParseExpressionFlags.None);
                    }
                }
                else
                {
                    // For a - b + c: reading - saves Unknown and sets Subtract, reading + saves
                    // Subtract and sets Add, then c folds a and b into a Subtract node, leaving (a
                    // - b) + c.
                    previousOperator = cur.Operator;
                    switch (child.Text)
                    {
                        case "+":
                            cur.Operator = GenesyMathOperator.Add;
                            break;

                        case "*":
                            cur.Operator = GenesyMathOperator.Multiply;
                            break;

                        case "-":
                            cur.Operator = GenesyMathOperator.Subtract;
                            break;

                        case "/":
                            cur.Operator = GenesyMathOperator.Divide;
                            break;

                        case "mod":
                            cur.Operator = GenesyMathOperator.Module;
                            break;

                        default:
                            throw new NotSupportedException();
                    }
                }

                childNo++;
            }
        }

        public override void ToString(IndentTextWriter builder, string format)
        {
            // Every node wraps itself in parentheses, so a - b + c prints as ((a - b) + c).
            builder.Write('(');

            Left.ToString(builder, format);
            builder.Write(' ');
            switch (Operator)
            {
                case GenesyMathOperator.Subtract:
                    builder.Write("-");
                    break;

                case GenesyMathOperator.Add:
                    builder.Write("+");
                    break;

                case GenesyMathOperator.Multiply:
                    builder.Write("*");
                    break;

                case GenesyMathOperator.Divide:
                    builder.Write("/");
                    break;

                case GenesyMathOperator.Module:
                    builder.Write("mod");
                    break;
            }

            builder.Write(' ');
            
            Right.ToString(builder, format);

            builder.Write(')');
        }
    }
}
