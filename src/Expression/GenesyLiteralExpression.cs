/*
 * Holds a constant value parsed from a literal token and writes it back as source text. Load picks
 * the kind of value from the grammar alternative, UnEscape decodes string escapes, and ToString
 * escapes strings again so that they round-trip.
 */
using System;
using System.Globalization;
using System.Text;
using Genesy.Nodes;
using ParserNet;

namespace Genesy.Core.Expression;

public sealed class GenesyLiteralExpression : GenesyExpression
{
	public object Value;

	public GenesyLiteralExpression()
	{
	}

	public GenesyLiteralExpression(object value)
	{
		Value = value;
	}

	protected override object EvaluateWork(Type requiredType, GenesyExpressionEvalFlags flags)
	{
		return Value;
	}

	/// <summary>
	/// Two-state decoder: a backslash switches to state 1, and the next character is emitted as a
	/// newline for n, a tab for t, or as itself otherwise, so a\"b becomes a"b; a trailing lone
	/// backslash is dropped.
	/// </summary>
	public static string UnEscape(string text)
	{
		int state = 0;
		StringBuilder stringBuilder = new StringBuilder();
		for (int i = 0; i < text.Length; i++)
		{
			char c = text[i];
			switch (state)
			{
			case 0:
				if (c == '\\')
				{
					state = 1;
				}
				else
				{
					stringBuilder.Append(c);
				}
				break;
			case 1:
				switch (c)
				{
				case 'n':
					stringBuilder.Append("\n");
					break;
				case 't':
					stringBuilder.Append("\t");
					break;
				default:
					stringBuilder.Append(c);
					break;
				}
				state = 0;
				break;
			}
		}
		return stringBuilder.ToString();
	}

	public override void Load(DeriveNode node, GenesyParser parser)
	{
		_parseNode = node;
		switch (node.AltIndex)
		{
		case 0:
			// Alternative 0 is a quoted string; its first and last characters are removed before
			// unescaping.
			Value = UnEscape(node.Text.Substring(1, node.Text.Length - 2));
			break;
		case 1:
		{
			if (long.TryParse(node.Text, out var longValue))
			{
				Value = longValue;
			}
			break;
		}
		case 2:
		{
			// Decimals are parsed with the invariant culture, so the decimal separator is a dot.
			if (decimal.TryParse(node.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var decimalValue))
			{
				Value = decimalValue;
			}
			break;
		}
		case 3:
			Value = node.Text == "true";
			break;
		case 4:
			Value = null;
			break;
		}
	}

	public override void ToString(IndentTextWriter builder, string format)
	{
		if (Value is string)
		{
			// Newline and tab are written as \n and \t, which UnEscape reads back.
			builder.Write('"').Write(GenesyStringFunctions.StringEscape(Value.ToString(), "\\\"", "\\").Replace("\n", "\\n").Replace("\t", "\\t")).Write('"');
		}
		else if (Value == null)
		{
			builder.Write("null");
		}
		else if (Value is bool)
		{
			builder.Write(((bool)Value) ? "true" : "false");
		}
		else
		{
			builder.Write(Value);
		}
	}

	public override bool IsCostant()
	{
		return true;
	}
}
