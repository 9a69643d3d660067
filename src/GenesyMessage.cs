/*
 * Implements the info, warning and error instructions. Parsing takes the severity from the keyword
 * and an optional expression list. Execution evaluates the expressions, joins their text and hands
 * it with the severity to the current execution control. Initialize must run over the expressions
 * before they are evaluated, and ToString rebuilds the source form from the same fields.
 */
using Genesy.Nodes;
using System;
using System.Linq;
using System.Text;
using Genesy.Core.Expression;
using ParserNet;

namespace Genesy.Core
{
    public sealed class GenesyMessage : GenesyElement
    {
        public GenesyMessageType MessageType;
        public GenesyExpression[] Expressions;

        protected override void LoadChildren(DeriveNode node, GenesyParser parser)
        {
            switch ((GenesySymbol)node.SymbolId)
            {
                case GenesySymbol.MessageType:
                    // Only the three keywords are accepted, and any other text throws
                    // NotSupportedException, so this switch has to match the grammar's message
                    // keywords.
                    switch (node.Text)
                    {
                        case "info":
                            MessageType = GenesyMessageType.Info;
                            break;
                        case "warning":
                            MessageType = GenesyMessageType.Warning;
                            break;
                        case "error":
                            MessageType = GenesyMessageType.Error;
                            break;
                        default:
                            throw new NotSupportedException();
                    }
                    break;
                case GenesySymbol.ExpressionList:
                    Expressions = parser.ParseExpressionList(this, node);
                    break;
                default:
                    base.LoadChildren(node, parser);
                    break;          
            }
        }

        protected internal override void Initialize(GenesyElementInitFlags step)
        {
            // Expressions stays null when the statement has no expression list, so each pass over
            // it is guarded.
            if (Expressions != null)
            {
                foreach (var expression in Expressions)
                    expression.Initialize(step);
            }

            base.Initialize(step);
        }

        protected override GenesyExecutionResult ExecuteWork(GenesyExecuteRequest request)
        {
            GenesyContext.Current.ExecutionControl.Message(MessageType, GetMessage());
            return GenesyExecutionResult.Normal;         
        }

        public override void ToString(Nodes.IndentTextWriter result, string format)
        {
            // The lowercased enum name gives back the keyword, e.g. Warning becomes warning.
            result.Write(MessageType.ToString().ToLower());
            result.Write(" ");
            
            if (Expressions != null)
            {
                for (int i = 0; i < Expressions.Length; i++)
                {
                    if (i > 0)
                        result.Write(", ");
                    Expressions[i].ToString(result, format);
                }
            }

            // Format H leaves out the closing semicolon; every other format writes it.
            if (format != "H")
                result.Write(';');
        }

        public override GenesyElementClass Class
        {
            get { return GenesyElementClass.Instruction; }
        }


        /// <summary>
        /// Joins the extracted text of each evaluated expression with no separator, keeping tabs
        /// and newlines, and skips empty pieces. For example, values "a" and "b" give "ab". A null
        /// expression list yields an empty string.
        /// </summary>
        string GetMessage()
        {
            var result = new StringBuilder();

            if (Expressions != null)
            {
                foreach(var expression in Expressions)
                {
                    var text = GenesyCore.ExtractText(expression.Evaluate(), ExtractTextFlags.KeepTab | ExtractTextFlags.KeepNewLine);
                    if (!string.IsNullOrEmpty(text))
                        result.Append(text);                        
                }
            }

            return result.ToString();
        }


    }
}
