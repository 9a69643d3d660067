/*
 * Holds a prefix operator and its single operand. Load takes the operator from the operator symbol
 * and the operand from the cast-expression child. Initialize checks the operand before passing the
 * step down. Only Not is evaluated, by negating the operand's boolean value.
 */
using System;
using Genesy.Nodes;
using Genesy.Nodes.Serialization;

using ParserNet;

namespace Genesy.Core.Expression
{
    [SerializerOperation("Operator", SerializerOperationMode.Attribute)]
    public sealed class GenesyUnaryExpression : GenesyExpression
    {
        public GenesyUnaryOperator Operator;
        
        /// <summary>
        /// Right operand.
        /// </summary>
        public GenesyExpression Right;

        protected override object EvaluateWork(Type requiredType, GenesyExpressionEvalFlags flags)
        {
            // The operand is evaluated as bool. Any other operator, Is included, throws
            // NotSupportedException here.
            if (Operator == GenesyUnaryOperator.Not)
                return !Right.Evaluate<bool>();
            
            throw new NotSupportedException($"{Operator} operator is not supported.");
        }

        public override void Load(DeriveNode node, GenesyParser parser)
        {
            _parseNode = node;

            foreach (DeriveNode child in node.Children)
            {
                switch ((GenesySymbol)child.SymbolId)
                {
                    case GenesySymbol.UnaryOperator:
                        switch (child.Text)
                        {
                            case "not":
                                Operator = GenesyUnaryOperator.Not;
                                break;

                            case "is":
                                Operator = GenesyUnaryOperator.Is;
                                break;

                            default:
                                // Unknown operator text throws during load.
                                throw new NotSupportedException();
                        }
                        break;

                    case GenesySymbol.CastExpression:
                        Right = parser.ParseExpression(_owner, child, GenesyParseExpressionFlags.None);
                        break;
                }
            }
        }

        public override void Initialize(GenesyElementInitFlags step)
        {
            if (Right != null)
            {
                // An is test needs a reference expression as its operand. The check runs only when
                // an operand was loaded.
                if (Operator == GenesyUnaryOperator.Is && !(Right is GenesyReferenceExpression))
                    throw new GenesySemanticException("'Is' operator requires a member access expression.", this);
                
                Right.Initialize(step);
            }

            base.Initialize(step);
        }

        public override void ToString(IndentTextWriter builder, string format)
        {
            builder.Write(Operator.ToString().ToLower());
            // Writes the lower-cased operator name, then a space and the operand.
            builder.Write(' ').Write(Right);
        }

        public override bool IsCostant()
        {
            // Constant exactly when the operand is constant; the operator plays no part.
            return Right.IsCostant();
        }
    }
}
