using System.Collections.Generic;

namespace Genesy.Core;

/// <summary>
/// Kinds of the tokens the Genesy lexer produces.
/// </summary>
internal enum GenesyTokenKind
{
	/// <summary>A name, possibly dotted (string.toUpperCase); keywords are names too.</summary>
	Ident,
	/// <summary>'$' followed by a name, with the '$' kept in the text.</summary>
	Variable,
	Integer,
	Decimal,
	/// <summary>A double-quoted string, quotes included.</summary>
	String,
	/// <summary>Punctuation or an operator.</summary>
	Symbol,
	/// <summary>A character sequence the lexer cannot read; the parser reports it when it gets there.</summary>
	Error,
	End
}

/// <summary>
/// One token of a Genesy source, with its span in the text. Lines and columns are 1-based; the end
/// position is that of the last character (inclusive).
/// </summary>
internal sealed class GenesyToken
{
	public GenesyTokenKind Kind;
	public string Text;
	public int Offset;
	public int Length;
	public int Line;
	public int Column;
	public int EndLine;
	public int EndColumn;
	/// <summary>True when whitespace or a comment separates this token from the previous one.</summary>
	public bool Spaced;
	/// <summary>For an Error token, what went wrong.</summary>
	public string Message;

	public bool Is(string symbol)
	{
		return Kind == GenesyTokenKind.Symbol && Text == symbol;
	}

	public bool IsWord(string word)
	{
		return Kind == GenesyTokenKind.Ident && Text == word;
	}

	public override string ToString()
	{
		return Kind == GenesyTokenKind.End ? "end of file" : "'" + Text + "'";
	}
}

/// <summary>
/// Splits Genesy source text into tokens. Comments are '//' to the end of the line and '/* ... */'.
/// </summary>
internal sealed class GenesyLexer
{
	private static readonly string[] MULTI_SYMBOLS = { "${", "\\\\", "::", ":?", "==", "!=", ">=", "<=", "=>", "..", "@@" };
	private const string SINGLE_SYMBOLS = "\\:?=><+-*/.@#&!|()[]{},;";

	private readonly string _text;
	private int _pos;
	private int _line = 1;
	private int _column = 1;

	public GenesyLexer(string text)
	{
		_text = text;
	}

	/// <summary>
	/// Reads every token. The list always ends with an End token; a lexical error ends it with an
	/// Error token instead, so that what precedes the error can still be parsed.
	/// </summary>
	public List<GenesyToken> Tokenize()
	{
		List<GenesyToken> result = new List<GenesyToken>();

		while (true)
		{
			bool spaced = SkipBlank(out string error);
			GenesyToken token;

			if (error != null)
				token = new GenesyToken { Kind = GenesyTokenKind.Error, Text = "/*", Message = error, Offset = _pos, Line = _line, Column = _column, EndLine = _line, EndColumn = _column };
			else
				token = Next();
			token.Spaced = spaced || result.Count == 0;
			result.Add(token);
			if (token.Kind == GenesyTokenKind.End || token.Kind == GenesyTokenKind.Error)
				return result;
		}
	}

	private char Peek(int ahead = 0)
	{
		return _pos + ahead < _text.Length ? _text[_pos + ahead] : '\0';
	}

	private void Advance()
	{
		if (_text[_pos] == '\n')
		{
			_line++;
			_column = 1;
		}
		else
			_column++;
		_pos++;
	}

	/// <summary>
	/// Skips whitespace and comments; returns true when anything was skipped.
	/// </summary>
	private bool SkipBlank(out string error)
	{
		int start = _pos;

		error = null;
		while (_pos < _text.Length)
		{
			char c = _text[_pos];

			if (char.IsWhiteSpace(c))
				Advance();
			else if (c == '/' && Peek(1) == '/')
			{
				while (_pos < _text.Length && _text[_pos] != '\n')
					Advance();
			}
			else if (c == '/' && Peek(1) == '*')
			{
				int line = _line, column = _column, offset = _pos;

				Advance();
				Advance();
				while (_pos < _text.Length && !(_text[_pos] == '*' && Peek(1) == '/'))
					Advance();
				if (_pos >= _text.Length)
				{
					_pos = offset;
					_line = line;
					_column = column;
					error = "unterminated comment";
					return true;
				}
				Advance();
				Advance();
			}
			else
				break;
		}
		return _pos > start;
	}

	private static bool IsNameStart(char c)
	{
		return char.IsLetter(c) || c == '_';
	}

	private static bool IsNamePart(char c)
	{
		return char.IsLetterOrDigit(c) || c == '_';
	}

	private GenesyToken Next()
	{
		GenesyToken token = new GenesyToken { Offset = _pos, Line = _line, Column = _column };

		if (_pos >= _text.Length)
		{
			token.Kind = GenesyTokenKind.End;
			token.Text = string.Empty;
			token.EndLine = _line;
			token.EndColumn = _column;
			return token;
		}

		char c = _text[_pos];

		if (IsNameStart(c) || (c == '$' && IsNameStart(Peek(1))))
		{
			token.Kind = c == '$' ? GenesyTokenKind.Variable : GenesyTokenKind.Ident;
			if (c == '$')
				Advance();
			ReadName();
		}
		else if (char.IsDigit(c))
		{
			token.Kind = GenesyTokenKind.Integer;
			while (char.IsDigit(Peek()))
				Advance();
			if (Peek() == '.' && char.IsDigit(Peek(1)))
			{
				token.Kind = GenesyTokenKind.Decimal;
				Advance();
				while (char.IsDigit(Peek()))
					Advance();
			}
		}
		else if (c == '"')
		{
			token.Kind = GenesyTokenKind.String;
			Advance();
			while (_pos < _text.Length && _text[_pos] != '"')
			{
				if (_text[_pos] == '\\' && _pos + 1 < _text.Length)
					Advance();
				Advance();
			}
			if (_pos >= _text.Length)
				return Fail(token, "unterminated string");
			Advance();
		}
		else
		{
			token.Kind = GenesyTokenKind.Symbol;

			string symbol = null;

			foreach (string s in MULTI_SYMBOLS)
				if (string.CompareOrdinal(_text, _pos, s, 0, s.Length) == 0)
				{
					symbol = s;
					break;
				}
			if (symbol == null && SINGLE_SYMBOLS.IndexOf(c) >= 0)
				symbol = c.ToString();
			if (symbol == null)
			{
				Advance();
				return Fail(token, "unexpected character '" + c + "'");
			}
			for (int i = 0; i < symbol.Length; i++)
				Advance();
		}

		return Close(token);
	}

	/// <summary>
	/// Reads a name and its dotted continuations (a '.' joins only when a name follows it).
	/// </summary>
	private void ReadName()
	{
		while (true)
		{
			while (IsNamePart(Peek()))
				Advance();
			if (Peek() == '.' && IsNameStart(Peek(1)))
				Advance();
			else
				return;
		}
	}

	private GenesyToken Close(GenesyToken token)
	{
		token.Length = _pos - token.Offset;
		token.Text = _text.Substring(token.Offset, token.Length);
		EndPosition(token);
		return token;
	}

	private void EndPosition(GenesyToken token)
	{
		// The end is the last character of the token; the column before the current one, on the
		// line where that character sits.
		if (_pos == token.Offset)
		{
			token.EndLine = token.Line;
			token.EndColumn = token.Column;
			return;
		}
		int line = token.Line, column = token.Column;

		for (int i = token.Offset; i < _pos - 1; i++)
		{
			if (_text[i] == '\n')
			{
				line++;
				column = 1;
			}
			else
				column++;
		}
		token.EndLine = line;
		token.EndColumn = column;
	}

	private GenesyToken Fail(GenesyToken token, string message)
	{
		Close(token);
		token.Kind = GenesyTokenKind.Error;
		token.Message = message;
		return token;
	}
}
