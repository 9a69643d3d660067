/*
 * Produces a text-output command: a fixed TextOutCommand for an end-section, indent or newline, or
 * a section start whose name expression is evaluated each time. Load builds Command from the parse
 * children and recurses into nested symbols so indent options are found. ToString writes the
 * command back in source form.
 */
using System;
using ParserNet;
using Genesy.Nodes;

namespace Genesy.Core.Expression
{
	public sealed class GenesyCommandExpression : GenesyExpression
	{
		#region MEMBERS

		public TextOutCommand Command;

		public GenesyExpression Expression;

		#endregion

		#region METHODS

		/// <summary>
		/// Evaluate the expression.
		/// </summary>
		/// <returns>The command to output.</returns>
		protected override object EvaluateWork(Type requiredType, GenesyExpressionEvalFlags flags)
		{
			if (Expression != null)
			{
				string sectionName = this.Expression.Evaluate<string>();
				// A new Section command is built on each evaluation because the name can differ
				// each time.
				return (new TextOutCommand { SectionName = sectionName, CommandType = TextOutCommandType.Section });
			}
			else
				return Command;
		}

		public override void Initialize(GenesyElementInitFlags step)
		{
			if (Expression != null)
				Expression.Initialize(step);
			base.Initialize(step);
		}

		public override void Load(ParserNet.DeriveNode node, GenesyParser parser)
		{
			// The recursive calls below keep the node this expression was loaded from.
			_parseNode ??= node;

			foreach (DeriveNode child in node.Children)
			{
				switch ((GenesySymbol)child.SymbolId)
				{
				case GenesySymbol.SectionEnd:
					Command = new TextOutCommand();
					Command.CommandType = TextOutCommandType.EndSection;
					break;
				case GenesySymbol.Expression:
					Expression = parser.ParseExpression(Owner, child);
					break;
				case GenesySymbol.IndentCommand:
					Command = new TextOutCommand();
					Command.CommandType = TextOutCommandType.Indent;
					// Recursion reads the sign, count and characters nested under the indent
					// command into the Command created just above.
					Load(child, parser);
					break;
				case GenesySymbol.LineCommand:
					Command = new TextOutCommand();
					Command.CommandType = TextOutCommandType.Newline;
					Load(child, parser);
					break;
				case GenesySymbol.IndentSize:
					switch (child.Text)
					{
					case "+":
						// The sign sets the level to ±1, and a later count multiplies it; for
						// example, "-" then "2" gives -1 × 2 = -2.
						Command.IndentLevel = 1;
						break;
					case "-":
						Command.IndentLevel = -1;
						break;
					}
					break;
				case GenesySymbol.IndentChars:
					// The first and last characters, the quotes, are removed before the escapes
					// are decoded.
					Command.IndentChars = GenesyLiteralExpression.UnEscape(child.Text.Substring(1, child.Text.Length - 2));
					break;
				case GenesySymbol.Integer:
					Command.IndentLevel *= int.Parse(child.Text);
					break;
				
				default:
					Load(child, parser);
					break;
				}
			}
		}
		public override void ToString(IndentTextWriter builder, string format)
		{
			// The command type name is written in lower case. Levels of ±1 print as a bare sign
			// and other levels carry the number, so 3 gives " +3" and -2 gives " -2". A section
			// start has no Command, only its name expression.
			if (Expression != null)
			{
				builder.Write("section ");
				Expression.ToString(builder, format);
				return;
			}
			// The command type name is written in lower case, for example Newline becomes newline.
			builder.Write(this.Command.CommandType.ToString().ToLower());
			if (this.Command.IndentLevel > 0)
			{
				builder.Write(" +");
				if (this.Command.IndentLevel > 1)
					builder.Write(Command.IndentLevel);
			}
			if (this.Command.IndentLevel < 0)
			{
				if (this.Command.IndentLevel < -1)
					builder.Write(' ').Write(Command.IndentLevel);
				else
					builder.Write(" -");
			}
			if (!string.IsNullOrEmpty(Command.IndentChars))
				new GenesyLiteralExpression { Value = Command.IndentChars }.ToString(builder.Write(' '), format);
		}

		public override bool IsCostant()
		{
			// Fixed commands are constant; a section start is constant only when its name
			// expression is.
			return Expression == null || Expression.IsCostant();
		}
		#endregion
	}
}
