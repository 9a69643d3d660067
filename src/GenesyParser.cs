using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Genesy.Core.Expression;
using Genesy.Nodes;
using ParserNet;

namespace Genesy.Core;

/// <summary>
/// Hand-written recursive-descent parser of the Genesy language. Parse builds a derivation tree of
/// <see cref="DeriveNode"/>s numbered by <see cref="GenesySymbol"/> and loads a
/// <see cref="GenesyDocument"/> from it; the element, expression and reference classes call back
/// the Parse* members while they load their own nodes. One instance parses one text at a time.
/// </summary>
public sealed class GenesyParser : ILanguageParser
{
	/// <summary>
	/// Words that start a statement; an identifier with one of these names cannot begin a statement.
	/// </summary>
	private static readonly HashSet<string> STATEMENT_KEYWORDS = new HashSet<string>
	{
		"def", "identifier", "collector", "tag", "untag", "box", "alias", "undef", "environment", "transform",
		"filter", "priority", "func", "proc", "prop", "var", "on", "in", "out", "enter", "info", "warning",
		"error", "use", "for", "exec", "when", "inherit", "foreach", "while", "if", "return", "break",
		"continue", "switch"
	};

	private static readonly HashSet<string> DEFINE_MODIFIERS = new HashSet<string>
	{
		"param", "content", "override", "merge", "global", "local", "instance", "child", "const", "noinherit",
		"once", "many", "dynamic", "ext", "inherit", "noadopt", "self", "children", "context", "cache"
	};

	private static readonly HashSet<string> COMPARE_OPERATORS = new HashSet<string> { "==", "!=", "<", ">", "<=", ">=" };

	private List<GenesyToken> _tokens;
	private int _pos;
	private string _text;
	private string _fileName;
	/// <summary>
	/// Set while the source side of a map entry is read, where 'x => y' is an entry and not a lambda.
	/// </summary>
	private bool _noLambda;

	/// <summary>
	/// Creates a parser; Parse may be called on it any number of times, one text at a time.
	/// </summary>
	public GenesyParser()
	{ }

	/// <summary>
	/// Root node (symbol Genesy) of the tree built by the last Parse; it holds the file name and has
	/// the document as Tag.
	/// </summary>
	public DeriveNode ParseRoot { get; private set; }

	#region Parse

	/// <summary>
	/// Reads a whole script and returns its <see cref="GenesyDocument"/>. The file name comes from the
	/// reader when it reads a file. A syntax error throws a <see cref="GenesyLanguageException"/>;
	/// with <see cref="LanguageParseFlags.Progress"/> (the editor) the statements read before the
	/// error are kept instead, the document is marked partial and the error goes to the log.
	/// </summary>
	public object Parse(TextReader reader, LanguageParseFlags flags)
	{
		bool progress = (flags & LanguageParseFlags.Progress) != 0;
		bool partial = false;

		_fileName = ((reader as StreamReader)?.BaseStream as FileStream)?.Name;
		_text = reader.ReadToEnd();
		_tokens = new GenesyLexer(_text).Tokenize();
		_pos = 0;
		_noLambda = false;

		DeriveNode root = new DeriveNode((int)GenesySymbol.Genesy, _text);
		DeriveNode list = new DeriveNode((int)GenesySymbol.InstructionList, null);

		root.FileName = _fileName;
		root.AddChild(list);
		try
		{
			while (Current.Kind != GenesyTokenKind.End)
			{
				DeriveNode instruction = ParseInstruction();

				if (instruction != null)
					list.AddChild(instruction);
			}
		}
		catch (GenesyLanguageException ex) when (progress)
		{
			partial = true;
			Services.Log.WriteException(ex);
		}
		// The list and the root cover every token before the end (or before a lexical error).
		SetSpan(list, 0, _tokens.Count - 2);
		SetSpan(root, 0, _tokens.Count - 2);
		ParseRoot = root;

		GenesyDocument document = new GenesyDocument();

		root.Tag = document;
		document.Load(this, _fileName, progress ? GenesyElementInitFlags.Editor : GenesyElementInitFlags.None);
		if (partial)
			document.IsPartial = true;
		return document;
	}

	#endregion

	#region Element and expression building

	/// <summary>
	/// Builds the element of a statement node, or returns null, doing nothing, for any node that
	/// is not a statement.
	/// </summary>
	public GenesyElement ParseElement(DeriveNode node)
	{
		GenesyElement element;

		switch ((GenesySymbol)node.SymbolId)
		{
			case GenesySymbol.DefineDeclaration: element = new GenesyDefine(); break;
			case GenesySymbol.UidDeclaration: element = new GenesyUid(); break;
			case GenesySymbol.CollectorDeclaration: element = new GenesyCollector(); break;
			case GenesySymbol.TagDeclaration: element = new GenesyTag(); break;
			case GenesySymbol.BoxDeclaration: element = new GenesyBox(); break;
			case GenesySymbol.AliasDeclaration: element = new GenesyAlias(); break;
			case GenesySymbol.UndefineInstruction: element = new GenesyUndefine(); break;
			case GenesySymbol.EnvironmentDeclaration: element = new GenesyEnvironmentDeclaration(); break;
			case GenesySymbol.TransformDeclaration: element = new GenesyTransform(); break;
			case GenesySymbol.FilterDeclaration: element = new GenesyFilter(); break;
			case GenesySymbol.PriorityDeclaration: element = new GenesyPriority(); break;
			case GenesySymbol.FunctionDeclaration: element = new GenesyFunction(); break;
			case GenesySymbol.PropertyDeclaration: element = new GenesyProperty(); break;
			case GenesySymbol.VarDeclaration: element = new GenesyVar(); break;
			case GenesySymbol.OnDeclaration: element = new GenesyOn(); break;
			case GenesySymbol.InInstruction: element = new GenesyIn(); break;
			case GenesySymbol.OutInstruction: element = new GenesyOut(); break;
			case GenesySymbol.EnterInstruction: element = new GenesyEnter(); break;
			case GenesySymbol.MessageInstruction: element = new GenesyMessage(); break;
			case GenesySymbol.UseInstruction: element = new GenesyUse(); break;
			case GenesySymbol.ForUseInstruction: element = new GenesyForUse(); break;
			case GenesySymbol.ExecInstruction: element = new GenesyExec(); break;
			case GenesySymbol.WhenInstruction: element = new GenesyWhen(); break;
			case GenesySymbol.InheritInstruction: element = new GenesyInherit(); break;
			case GenesySymbol.ForeachInstruction: element = new GenesyForeach(); break;
			case GenesySymbol.WhileInstruction: element = new GenesyWhile(); break;
			case GenesySymbol.ExpressionInstruction: element = new GenesyExpressionElement(); break;
			case GenesySymbol.IfInstruction: element = new GenesyIf(); break;
			case GenesySymbol.ReturnInstruction: element = new GenesyReturn(); break;
			case GenesySymbol.SwitchInstruction: element = new GenesySwitch(); break;
			default: return null;
		}
		node.Tag = element;
		element.Load(node, this);
		return element;
	}

	/// <summary>
	/// Builds a parsable object of type <typeparamref name="T"/> from <paramref name="node"/>; its
	/// Owner, when it has one, is set before it loads.
	/// </summary>
	public T ParseElement<T>(GenesyElement owner, DeriveNode node) where T : IGenesyParsable, new()
	{
		T result = new T();

		if (result is IGenesyOwned owned)
			owned.Owner = owner;
		node.Tag = result;
		result.Load(node, this);
		return result;
	}

	/// <summary>
	/// Builds the expression of <paramref name="node"/>, descending through the levels that carry no
	/// operator (Expression, PrimaryExpression and operator levels with a single operand).
	/// </summary>
	public GenesyExpression ParseExpression(GenesyElement owner, DeriveNode node, GenesyParseExpressionFlags flags = GenesyParseExpressionFlags.None)
	{
		GenesyExpression result;

		switch ((GenesySymbol)node.SymbolId)
		{
			case GenesySymbol.Expression:
			{
				GenesyExpressionFlags modifiers = GenesyExpressionFlags.None;
				DeriveNode inner = null;

				foreach (DeriveNode child in node.Children)
				{
					if (child.SymbolId == (int)GenesySymbol.ExpressionModifier)
						modifiers |= child.Text == "dynamic" ? GenesyExpressionFlags.Dynamic : GenesyExpressionFlags.Static;
					else
						inner = child;
				}
				if (inner == null)
					throw Error(node, "expression expected");
				result = ParseExpression(owner, inner, flags);
				result.Flags |= modifiers;
				node.Tag = result;
				return result;
			}
			case GenesySymbol.AssignmentExpression:
				if (node.Children.Count(a => a.SymbolId != (int)GenesySymbol.ExpressionModifier) < 2)
					return Descend(owner, node, flags);
				result = new GenesyAssignmentExpression();
				break;
			case GenesySymbol.LogicalExpression:
				if (!HasChild(node, GenesySymbol.LogicalOperator))
					return Descend(owner, node, flags);
				result = new GenesyLogicalExpression();
				break;
			case GenesySymbol.CompareExpression:
			{
				DeriveNode op = node.Children.FirstOrDefault(a => a.SymbolId == (int)GenesySymbol.CompareOperator);

				if (op == null)
					return Descend(owner, node, flags);
				if (op.Text == "is" || op.Text == "has")
					result = new GenesyTypeCheckExpression();
				else
					result = new GenesyCompareExpression();
				break;
			}
			case GenesySymbol.MathExpression:
				if (!HasChild(node, GenesySymbol.MathOperator))
					return Descend(owner, node, flags);
				result = new GenesyMathExpression();
				break;
			case GenesySymbol.UnaryExpression:
				if (!HasChild(node, GenesySymbol.UnaryOperator))
					return Descend(owner, node, flags);
				result = new GenesyUnaryExpression();
				break;
			case GenesySymbol.CastExpression:
				if (!HasChild(node, GenesySymbol.CastOperator))
					return Descend(owner, node, flags);
				result = new GenesyCastExpression();
				break;
			case GenesySymbol.PrimaryExpression:
				return Descend(owner, node, flags);
			case GenesySymbol.GroupExpression: result = new GenesyGroupExpression(); break;
			case GenesySymbol.CommandExpression: result = new GenesyCommandExpression(); break;
			case GenesySymbol.LambdaExpression: result = new GenesyLambdaExpression(); break;
			case GenesySymbol.InlineExpression: result = new GenesyInlineExpression(); break;
			case GenesySymbol.ContentReferenceExpression: result = new GenesyContentReferenceExpression(); break;
			case GenesySymbol.ElementReferenceExpression:
				result = new GenesyReferenceExpression((flags & GenesyParseExpressionFlags.KeepNavigationReference) != 0
					? GenesyParseReferenceMode.Navigation
					: GenesyParseReferenceMode.Auto);
				break;
			case GenesySymbol.Literal: result = new GenesyLiteralExpression(); break;
			case GenesySymbol.MapExpression: result = new GenesyMapExpression(); break;
			case GenesySymbol.CollectExpression: result = new GenesyCollectExpression(); break;
			default:
				throw Error(node, "expression expected");
		}
		result.Owner = owner;
		node.Tag = result;
		result.Load(node, this);
		return result;
	}

	/// <summary>
	/// Builds the expressions of an ExpressionList node, in order; never null.
	/// </summary>
	public GenesyExpression[] ParseExpressionList(GenesyElement owner, DeriveNode node, GenesyParseExpressionFlags flags = GenesyParseExpressionFlags.None)
	{
		if (node.SymbolId != (int)GenesySymbol.ExpressionList)
			return new[] { ParseExpression(owner, node, flags) };
		return node.Children.Select(a => ParseExpression(owner, a, flags)).ToArray();
	}

	/// <summary>
	/// Builds the arguments of an ArgumentList node; 'ref' sets the Reference modifier.
	/// </summary>
	public GenesyArgument[] ParseArgumentList(GenesyElement owner, DeriveNode node)
	{
		List<GenesyArgument> result = new List<GenesyArgument>();

		foreach (DeriveNode argument in node.Children)
		{
			GenesyArgument item = new GenesyArgument();

			foreach (DeriveNode child in argument.Children)
			{
				if (child.SymbolId == (int)GenesySymbol.ArgumentModifier)
					item.Modifier |= GenesyArgumentModifier.Reference;
				else
					item.Expression = ParseExpression(owner, child);
			}
			result.Add(item);
		}
		return result.ToArray();
	}

	/// <summary>
	/// Builds the reference of an ElementReference node (or of its inner node, or of a TypeName).
	/// Unless <paramref name="mode"/> is Navigation, a one-step path is simplified to a variable
	/// reference or to a simple name/type reference, which is what assignments, casts and typed
	/// declarations need.
	/// </summary>
	public GenesyReference ParseReference(GenesyElement owner, DeriveNode node, GenesyParseReferenceMode mode)
	{
		DeriveNode inner = node.SymbolId == (int)GenesySymbol.ElementReference ? node.Children[0] : node;
		GenesyReference result;

		switch ((GenesySymbol)inner.SymbolId)
		{
			case GenesySymbol.RequireReference: result = new GenesyRequireReference(); break;
			case GenesySymbol.NodeReference: result = new GenesyNodeReference(); break;
			case GenesySymbol.MultiTypeReference: result = new GenesyMultiTypeReference(); break;
			case GenesySymbol.TypeName: result = new GenesySimpleReference(); break;
			case GenesySymbol.NavigationReference: result = new GenesyNavigationReference(); break;
			default:
				throw Error(inner, "reference expected");
		}
		result.Owner = owner;
		inner.Tag = result;
		result.Load(inner, this);

		if (result is GenesyNavigationReference navigation && mode != GenesyParseReferenceMode.Navigation)
		{
			GenesyReference simple = Simplify(navigation, mode);

			if (simple != null)
			{
				simple.Owner = owner;
				result = simple;
			}
		}
		node.Tag = result;
		inner.Tag = result;
		return result;
	}

	/// <summary>
	/// Builds the references of an ElementReferenceList node, in order.
	/// </summary>
	public GenesyReference[] ParseReferenceList(GenesyElement owner, DeriveNode node, GenesyParseReferenceMode mode)
	{
		if (node.SymbolId != (int)GenesySymbol.ElementReferenceList)
			return new[] { ParseReference(owner, node, mode) };
		return node.Children.Select(a => ParseReference(owner, a, mode)).ToArray();
	}

	/// <summary>
	/// Builds the identifier of an Identifier (or DynamicIdentifier) node: a static name, or for
	/// '${ expression }' a dynamic one whose Static is null.
	/// </summary>
	public GenesyIdentifier ParseIdentifier(GenesyElement owner, DeriveNode node)
	{
		DeriveNode dynamic = node.SymbolId == (int)GenesySymbol.DynamicIdentifier
			? node
			: node.Children.FirstOrDefault(a => a.SymbolId == (int)GenesySymbol.DynamicIdentifier);
		GenesyIdentifier result;

		if (dynamic != null)
			result = new GenesyIdentifier { Dynamic = ParseExpression(owner, dynamic.Children[0]) };
		else
			result = new GenesyIdentifier { Static = node.Text };
		node.Tag = result;
		return result;
	}

	private GenesyExpression Descend(GenesyElement owner, DeriveNode node, GenesyParseExpressionFlags flags)
	{
		if (node.Children.Count == 0)
			throw Error(node, "expression expected");

		GenesyExpression result = ParseExpression(owner, node.Children[0], flags);

		node.Tag = result;
		return result;
	}

	private static bool HasChild(DeriveNode node, GenesySymbol symbol)
	{
		return node.Children.Any(a => a.SymbolId == (int)symbol);
	}

	/// <summary>
	/// A one-item, normal, unfiltered path with no value mode becomes a variable reference ($x with no
	/// arguments) or a simple reference (a lone name or #type; a name is a type in Type mode).
	/// Returns null when the path stays a navigation reference.
	/// </summary>
	private static GenesyReference Simplify(GenesyNavigationReference navigation, GenesyParseReferenceMode mode)
	{
		if (navigation.Path == null || navigation.Path.Length != 1)
			return null;

		GenesyNavigationItem item = navigation.Path[0];

		if (item.ItemMode != GenesyNavigationItemMode.Normal || item.Filter != null || item.ValueMode != GenesyNavigationValueMode.None)
			return null;
		if (item.ItemType == GenesyNavigationItemType.Variable)
		{
			if (item.Arguments != null || item.IsCreateInstance)
				return null;
			return new GenesyVariableReference(item.Identifier);
		}
		if (item.ItemType != GenesyNavigationItemType.Specific || item.Groups.Length != 1 || item.Groups[0].Elements.Length != 1)
			return null;

		GenesySpecificElement element = item.Groups[0].Elements[0];

		if (element.NotMode)
			return null;
		switch (element.ElementType)
		{
			case GenesySpecificElementType.Name:
				return new GenesySimpleReference(mode == GenesyParseReferenceMode.Type ? GenesyReferenceType.SimpleType : GenesyReferenceType.SimpleName, element.Identifier, item.Arguments);
			case GenesySpecificElementType.TypeName:
				return new GenesySimpleReference(GenesyReferenceType.SimpleType, element.Identifier, item.Arguments);
			default:
				return null;
		}
	}

	#endregion

	#region Tokens and nodes

	private GenesyToken Current => _tokens[_pos];

	private GenesyToken PeekToken(int ahead = 1)
	{
		int index = Math.Min(_pos + ahead, _tokens.Count - 1);

		return _tokens[index];
	}

	private bool IsSymbol(string symbol) => Current.Is(symbol);

	private bool IsWord(string word) => Current.IsWord(word);

	private bool IsWord(params string[] words) => Current.Kind == GenesyTokenKind.Ident && words.Contains(Current.Text);

	private GenesyToken Take()
	{
		GenesyToken token = Current;

		if (token.Kind == GenesyTokenKind.Error)
			throw Error(token, token.Message);
		if (token.Kind != GenesyTokenKind.End)
			_pos++;
		return token;
	}

	private bool Accept(string symbol)
	{
		if (!IsSymbol(symbol))
			return false;
		Take();
		return true;
	}

	private void Expect(string symbol)
	{
		if (!IsSymbol(symbol))
			throw Expected("'" + symbol + "'");
		Take();
	}

	private bool AcceptWord(string word)
	{
		if (!IsWord(word))
			return false;
		Take();
		return true;
	}

	private void ExpectWord(string word)
	{
		if (!IsWord(word))
			throw Expected("'" + word + "'");
		Take();
	}

	/// <summary>
	/// A leaf node holding the current token, which is consumed.
	/// </summary>
	private DeriveNode Leaf(GenesySymbol symbol)
	{
		int start = _pos;

		Take();
		return Close(new DeriveNode((int)symbol, null), start);
	}

	/// <summary>
	/// A leaf node of the current token appended to <paramref name="parent"/>.
	/// </summary>
	private DeriveNode AddLeaf(DeriveNode parent, GenesySymbol symbol)
	{
		return parent.AddChild(Leaf(symbol));
	}

	private static DeriveNode Open(GenesySymbol symbol)
	{
		return new DeriveNode((int)symbol, null);
	}

	/// <summary>
	/// Gives <paramref name="node"/> the span from token <paramref name="start"/> to the last consumed
	/// token; its Text is that source span unless a Text was set already.
	/// </summary>
	private DeriveNode Close(DeriveNode node, int start)
	{
		SetSpan(node, start, _pos - 1);
		return node;
	}

	private void SetSpan(DeriveNode node, int start, int end)
	{
		if (end < start)
		{
			// An empty node sits where the next token starts.
			GenesyToken at = _tokens[Math.Min(start, _tokens.Count - 1)];

			node.TextStart = new TextPositionInfo(at.Line, at.Column);
			node.TextEnd = node.TextStart;
			node.Text ??= string.Empty;
			return;
		}

		GenesyToken first = _tokens[start];
		GenesyToken last = _tokens[end];

		node.TextStart = new TextPositionInfo(first.Line, first.Column);
		node.TextEnd = new TextPositionInfo(last.EndLine, last.EndColumn);
		node.Text ??= _text.Substring(first.Offset, last.Offset + last.Length - first.Offset);
	}

	private GenesyLanguageException Expected(string what)
	{
		return Error(Current, what + " expected, found " + Current);
	}

	private GenesyLanguageException Error(GenesyToken token, string message)
	{
		return Error(new TextPositionInfo(token.Line, token.Column), message);
	}

	private GenesyLanguageException Error(DeriveNode node, string message)
	{
		return Error(node.TextStart, message);
	}

	private GenesyLanguageException Error(TextPositionInfo position, string message)
	{
		string where = string.Format("{0}({1},{2})", _fileName == null ? string.Empty : Path.GetFileName(_fileName), position.LineIndex, position.LineColumnIndex);

		return new GenesyLanguageException(where + ": syntax error: " + message)
		{
			Position = position,
			FileName = _fileName,
		};
	}

	#endregion

	#region Statements

	/// <summary>
	/// Instruction ::= statement. A lone ';' gives no node (null).
	/// </summary>
	private DeriveNode ParseInstruction()
	{
		if (Accept(";"))
			return null;

		int start = _pos;
		DeriveNode node = Open(GenesySymbol.Instruction);

		node.AddChild(ParseStatement());
		return Close(node, start);
	}

	private DeriveNode ParseStatement()
	{
		GenesyToken token = Current;

		if (token.Kind == GenesyTokenKind.Error)
			Take();
		if (token.Kind == GenesyTokenKind.Ident)
		{
			switch (token.Text)
			{
				case "def": return ParseDefine();
				case "identifier": return ParseKeywordBody(GenesySymbol.UidDeclaration);
				case "environment": return ParseKeywordBody(GenesySymbol.EnvironmentDeclaration);
				case "collector": return ParseCollector();
				case "tag":
				case "untag": return ParseTag();
				case "box": return ParseBox();
				case "alias": return ParseAlias();
				case "undef": return ParseUndefine();
				case "transform": return ParseTransform();
				case "filter": return ParseFilter();
				case "priority": return ParsePriorityDeclaration();
				case "func":
				case "proc": return ParseFunction();
				case "prop": return ParseProperty();
				case "var": return ParseVar();
				case "on": return ParseOn();
				case "in": return ParseIn();
				case "out": return ParseOut();
				case "enter": return ParseEnter();
				case "info":
				case "warning":
				case "error": return ParseMessage();
				case "use": return ParseUse();
				case "for": return ParseForUse();
				case "exec": return ParseKeywordReference(GenesySymbol.ExecInstruction);
				case "inherit": return ParseKeywordReference(GenesySymbol.InheritInstruction);
				case "when": return ParseWhen();
				case "foreach": return ParseForeach();
				case "while": return ParseWhile();
				case "if": return ParseIf();
				case "return":
				case "break":
				case "continue": return ParseReturn();
				case "switch": return ParseSwitch();
			}
		}
		if (token.Is("{"))
			throw Expected("statement");
		if (token.Kind == GenesyTokenKind.End)
			throw Expected("statement");

		int start = _pos;
		DeriveNode node = Open(GenesySymbol.ExpressionInstruction);

		node.AddChild(ParseExpressionNode());
		Expect(";");
		return Close(node, start);
	}

	/// <summary>
	/// BlockOrInstruction ::= Block | Instruction | ';' (an empty body has no children).
	/// </summary>
	private DeriveNode ParseBody()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.BlockOrInstruction);

		if (Accept(";"))
			return Close(node, start);
		if (IsSymbol("{") || (IsWord("const") && PeekToken().Is("{")))
			node.AddChild(ParseBlock());
		else
			node.AddChild(ParseInstructionRequired());
		return Close(node, start);
	}

	private DeriveNode ParseInstructionRequired()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.Instruction);

		node.AddChild(ParseStatement());
		return Close(node, start);
	}

	/// <summary>
	/// Block ::= BlockModifier? '{' InstructionList '}'.
	/// </summary>
	private DeriveNode ParseBlock()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.Block);

		if (IsWord("const"))
			AddLeaf(node, GenesySymbol.BlockModifier);
		Expect("{");

		int listStart = _pos;
		DeriveNode list = node.AddChild(Open(GenesySymbol.InstructionList));

		while (!IsSymbol("}"))
		{
			if (Current.Kind == GenesyTokenKind.End)
				throw Expected("'}'");

			DeriveNode instruction = ParseInstruction();

			if (instruction != null)
				list.AddChild(instruction);
		}
		Close(list, listStart);
		Expect("}");
		return Close(node, start);
	}

	private DeriveNode ParseKeywordBody(GenesySymbol symbol)
	{
		int start = _pos;
		DeriveNode node = Open(symbol);

		Take();
		node.AddChild(ParseBody());
		return Close(node, start);
	}

	private DeriveNode ParseKeywordReference(GenesySymbol symbol)
	{
		int start = _pos;
		DeriveNode node = Open(symbol);

		Take();
		node.AddChild(ParseElementReference());
		Expect(";");
		return Close(node, start);
	}

	/// <summary>
	/// True when the current token starts a name: an identifier or '${'.
	/// </summary>
	private bool AtName(int ahead = 0)
	{
		GenesyToken token = PeekToken(ahead);

		return token.Kind == GenesyTokenKind.Ident || token.Is("${");
	}

	/// <summary>
	/// True when the current word is one of <paramref name="words"/> and a further word (or name)
	/// follows it, so it is a modifier and not the name itself.
	/// </summary>
	private bool AtModifier(params string[] words)
	{
		return IsWord(words) && AtName(1);
	}

	/// <summary>
	/// DefineDeclaration ::= 'def' (DefineModifier | DefineContentMode)* priorityClause? Identifier
	/// ('(' ParameterList? ')')? DefineInherit? DefineContentType? ('=' Expression ';' | body).
	/// </summary>
	private DeriveNode ParseDefine()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.DefineDeclaration);

		ExpectWord("def");
		while (Current.Kind == GenesyTokenKind.Ident)
		{
			string word = Current.Text;

			if (word == "priority" && AtPriorityClause())
			{
				node.AddChild(ParsePriorityClause());
				continue;
			}
			if ((word == "exec" || word == "in" || word == "out") && AtDefineName(1))
			{
				AddLeaf(node, GenesySymbol.DefineContentMode);
				continue;
			}
			if (!DEFINE_MODIFIERS.Contains(word))
				break;
			if (PeekToken().Is("(") && !PeekToken().Spaced && (word == "noadopt" || word == "self" || word == "children" || word == "context" || word == "cache"))
			{
				int close = MatchingClose(_pos + 1);

				if (close < 0 || !AtDefineName(close - _pos + 1))
					break;
				node.AddChild(ParseDefineModifierWithArguments());
				continue;
			}
			if (word == "inherit" && PeekToken().IsWord("param") && AtDefineName(2))
			{
				int modifierStart = _pos;

				Take();
				Take();
				node.AddChild(Close(new DeriveNode((int)GenesySymbol.DefineModifier, "inherit param"), modifierStart));
				continue;
			}
			if (!AtDefineName(1))
				break;
			AddLeaf(node, GenesySymbol.DefineModifier);
		}
		node.AddChild(ParseIdentifierNode());
		if (IsSymbol("("))
			ParseParenthesisedParameters(node);
		if (IsSymbol(":"))
		{
			int inheritStart = _pos;
			DeriveNode inherit = Open(GenesySymbol.DefineInherit);

			Take();
			inherit.AddChild(ParseElementReference());
			while (Accept(","))
				inherit.AddChild(ParseElementReference());
			node.AddChild(Close(inherit, inheritStart));
		}
		if (IsSymbol("@") || IsSymbol(">"))
			node.AddChild(ParseDefineContentType());
		if (Accept("="))
		{
			node.AddChild(ParseExpressionNode());
			Expect(";");
		}
		else
			node.AddChild(ParseBody());
		return Close(node, start);
	}

	/// <summary>
	/// True when the token <paramref name="ahead"/> positions on can still be the defined name or a
	/// further header word (a name, or 'priority' or '${').
	/// </summary>
	private bool AtDefineName(int ahead = 1)
	{
		return AtName(ahead);
	}

	/// <summary>
	/// Index of the ')' matching the '(' at token <paramref name="open"/>, or -1.
	/// </summary>
	private int MatchingClose(int open)
	{
		int depth = 0;

		for (int i = open; i < _tokens.Count; i++)
		{
			GenesyToken token = _tokens[i];

			if (token.Is("(") || token.Is("[") || token.Is("{") || token.Is("${"))
				depth++;
			else if (token.Is(")") || token.Is("]") || token.Is("}"))
			{
				depth--;
				if (depth == 0)
					return token.Is(")") ? i : -1;
			}
			else if (token.Kind == GenesyTokenKind.End || token.Kind == GenesyTokenKind.Error)
				return -1;
		}
		return -1;
	}

	/// <summary>
	/// noadopt(self|children), self(implicit|explicit), children(mod+), context(Identifier), cache(name):
	/// one DefineModifier whose Text is the whole modifier, written "keyword(arguments)".
	/// </summary>
	private DeriveNode ParseDefineModifierWithArguments()
	{
		int start = _pos;
		string word = Take().Text;
		DeriveNode node = Open(GenesySymbol.DefineModifier);
		List<string> arguments = new List<string>();

		Expect("(");
		while (!IsSymbol(")"))
		{
			switch (word)
			{
				case "noadopt":
					arguments.Add(AddLeaf(node, GenesySymbol.DefineNoadoptModifier).Text);
					break;
				case "self":
					arguments.Add(AddLeaf(node, GenesySymbol.DefineSelfModifier).Text);
					break;
				case "children":
					arguments.Add(AddLeaf(node, GenesySymbol.DefineChildrenModfier).Text);
					break;
				case "context":
					arguments.Add(node.AddChild(ParseIdentifierNode()).Text);
					break;
				default:
					// cache(...) stays a leaf: its words are text only.
					arguments.Add(Take().Text);
					break;
			}
			Accept(",");
		}
		Expect(")");
		node.Text = word + "(" + string.Join(" ", arguments) + ")";
		return Close(node, start);
	}

	/// <summary>
	/// DefineContentType ::= DefineContentTarget TypeName, the target being '@', '>' or '@>'.
	/// </summary>
	private DeriveNode ParseDefineContentType()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.DefineContentType);
		int targetStart = _pos;
		string target = string.Empty;

		if (IsSymbol("@"))
			target += Take().Text;
		if (IsSymbol(">"))
			target += Take().Text;
		node.AddChild(Close(new DeriveNode((int)GenesySymbol.DefineContentTarget, target), targetStart));
		node.AddChild(ParseTypeName());
		return Close(node, start);
	}

	/// <summary>
	/// priorityClause ::= 'priority' (value | '(' value ')'); gives the ElementPriority leaf whose Text
	/// is the value only.
	/// </summary>
	private DeriveNode ParsePriorityClause()
	{
		ExpectWord("priority");

		bool parenthesis = Accept("(");
		DeriveNode value = ParsePriorityValue();

		if (parenthesis)
			Expect(")");
		return value;
	}

	/// <summary>
	/// True at 'priority' followed by a priority value: '(', 'hi', 'low', '-' or an integer.
	/// </summary>
	private bool AtPriorityClause()
	{
		GenesyToken next = PeekToken();

		return IsWord("priority") && (next.Is("(") || next.Is("-") || next.IsWord("hi") || next.IsWord("low") || next.Kind == GenesyTokenKind.Integer);
	}

	private DeriveNode ParsePriorityValue()
	{
		int start = _pos;
		string text;

		if (IsWord("hi", "low"))
			text = Take().Text;
		else
		{
			string sign = Accept("-") ? "-" : string.Empty;

			if (Current.Kind != GenesyTokenKind.Integer)
				throw Expected("priority (hi, low or an integer)");
			text = sign + Take().Text;
		}
		return Close(new DeriveNode((int)GenesySymbol.ElementPriority, text), start);
	}

	/// <summary>
	/// PriorityDeclaration ::= 'priority' '(' value ')' ';'?; its ElementPriority Text is "(" + value.
	/// </summary>
	private DeriveNode ParsePriorityDeclaration()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.PriorityDeclaration);

		ExpectWord("priority");

		int valueStart = _pos;

		Expect("(");

		DeriveNode value = ParsePriorityValue();

		value.Text = "(" + value.Text;
		node.AddChild(Close(value, valueStart));
		Expect(")");
		Accept(";");
		return Close(node, start);
	}

	/// <summary>
	/// '(' ParameterList? ')' appended to <paramref name="parent"/>.
	/// </summary>
	private void ParseParenthesisedParameters(DeriveNode parent)
	{
		Expect("(");
		if (!IsSymbol(")"))
			parent.AddChild(ParseParameterList());
		Expect(")");
	}

	private DeriveNode ParseParameterList()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.ParameterList);

		node.AddChild(ParseParameter());
		while (Accept(","))
			node.AddChild(ParseParameter());
		return Close(node, start);
	}

	/// <summary>
	/// Parameter ::= ParameterModifier* (VariableReference | Identifier) (':' ElementReference)?
	/// ('=' Expression)?.
	/// </summary>
	private DeriveNode ParseParameter()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.Parameter);

		while (IsWord("ref", "params", "required", "global") && (PeekToken().Kind == GenesyTokenKind.Variable || AtName(1)))
			AddLeaf(node, GenesySymbol.ParameterModifier);
		if (Current.Kind == GenesyTokenKind.Variable)
			AddLeaf(node, GenesySymbol.VariableReference);
		else if (Current.Kind == GenesyTokenKind.Ident)
			node.AddChild(ParseIdentifierNode());
		else
			throw Expected("parameter name");
		if (Accept(":"))
			node.AddChild(ParseElementReference());
		if (Accept("="))
			node.AddChild(ParseExpressionNode());
		return Close(node, start);
	}

	/// <summary>
	/// FunctionDeclaration ::= FunctionType FunctionModifier* priorityClause? Identifier?
	/// ('(' ParameterList? ')')? (':' ElementReference)? body.
	/// </summary>
	private DeriveNode ParseFunction()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.FunctionDeclaration);

		AddLeaf(node, GenesySymbol.FunctionType);
		while (IsWord("global", "local", "inline", "dynamic") && (AtName(1) || PeekToken().Is("(") || PeekToken().Is("{")))
			AddLeaf(node, GenesySymbol.FunctionModifier);
		if (AtPriorityClause())
			node.AddChild(ParsePriorityClause());
		if (AtName() && !(STATEMENT_KEYWORDS.Contains(Current.Text) && !PeekToken().Is("(") && !PeekToken().Is("{") && !PeekToken().Is(":")))
			node.AddChild(ParseIdentifierNode());
		if (IsSymbol("("))
			ParseParenthesisedParameters(node);
		if (Accept(":"))
			node.AddChild(ParseElementReference());
		node.AddChild(ParseBody());
		return Close(node, start);
	}

	/// <summary>
	/// PropertyDeclaration ::= 'prop' 'param'? Identifier (':' ElementReference)? ('=' Expression ';' | body).
	/// </summary>
	private DeriveNode ParseProperty()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.PropertyDeclaration);

		ExpectWord("prop");
		if (AtModifier("param"))
			AddLeaf(node, GenesySymbol.PropertyModifier);
		node.AddChild(ParseIdentifierNode());
		if (Accept(":"))
			node.AddChild(ParseElementReference(GenesyReferenceContext.Header));
		if (Accept("="))
		{
			node.AddChild(ParseExpressionNode());
			Expect(";");
		}
		else
			node.AddChild(ParseBody());
		return Close(node, start);
	}

	/// <summary>
	/// VarDeclaration ::= 'var' (VarModifier | OutDirective)* VariableReference (VarModifier | OutDirective)*
	/// (':' ElementReference)? ('=' Expression)? ';'.
	/// </summary>
	private DeriveNode ParseVar()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.VarDeclaration);

		ExpectWord("var");
		ParseVarModifiers(node);
		if (Current.Kind != GenesyTokenKind.Variable)
			throw Expected("variable");
		AddLeaf(node, GenesySymbol.VariableReference);
		ParseVarModifiers(node);
		if (Accept(":"))
			node.AddChild(ParseElementReference());
		if (Accept("="))
			node.AddChild(ParseExpressionNode());
		Expect(";");
		return Close(node, start);
	}

	private void ParseVarModifiers(DeriveNode node)
	{
		while (IsWord("ref", "global", "out"))
			AddLeaf(node, IsWord("out") ? GenesySymbol.OutDirective : GenesySymbol.VarModifier);
	}

	/// <summary>
	/// AliasDeclaration ::= 'alias' 'nocache'? Identifier '=' Expression ';'.
	/// </summary>
	private DeriveNode ParseAlias()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.AliasDeclaration);

		ExpectWord("alias");
		if (AtModifier("nocache"))
			AddLeaf(node, GenesySymbol.AliasModifier);
		node.AddChild(ParseIdentifierNode());
		Expect("=");
		node.AddChild(ParseExpressionNode());
		Expect(";");
		return Close(node, start);
	}

	/// <summary>
	/// BoxDeclaration ::= 'box' ('parallel' | 'isolate')* body.
	/// </summary>
	private DeriveNode ParseBox()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.BoxDeclaration);

		ExpectWord("box");
		while (IsWord("parallel", "isolate"))
			AddLeaf(node, GenesySymbol.BoxModifier);
		node.AddChild(ParseBody());
		return Close(node, start);
	}

	/// <summary>
	/// CollectorDeclaration ::= 'collector' 'nocache'* priorityClause? ('(' ParameterList? ')')?
	/// ('of' ElementReference)? body.
	/// </summary>
	private DeriveNode ParseCollector()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.CollectorDeclaration);

		ExpectWord("collector");
		while (IsWord("nocache"))
			AddLeaf(node, GenesySymbol.CollectorModifier);
		if (AtPriorityClause())
			node.AddChild(ParsePriorityClause());
		if (IsSymbol("("))
			ParseParenthesisedParameters(node);
		if (IsWord("of"))
		{
			int ofStart = _pos;
			DeriveNode of = Open(GenesySymbol.CollectorOf);

			Take();
			of.AddChild(ParseElementReference(GenesyReferenceContext.Header));
			node.AddChild(Close(of, ofStart));
		}
		node.AddChild(ParseBody());
		return Close(node, start);
	}

	/// <summary>
	/// TagDeclaration ::= TagMode ('local' | 'static')* ('on' ElementReference)? ElementReferenceList ';'.
	/// </summary>
	private DeriveNode ParseTag()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.TagDeclaration);

		AddLeaf(node, GenesySymbol.TagMode);
		while (IsWord("local", "static") && !PeekToken().Is(";") && !PeekToken().Is(","))
			AddLeaf(node, GenesySymbol.TagModifier);
		if (IsWord("on"))
		{
			int onStart = _pos;
			DeriveNode target = Open(GenesySymbol.TagTarget);

			Take();
			target.AddChild(ParseElementReference());
			node.AddChild(Close(target, onStart));
		}
		node.AddChild(ParseElementReferenceList());
		Expect(";");
		return Close(node, start);
	}

	/// <summary>
	/// UndefineInstruction ::= 'undef' ('children' | 'type')* ElementReference ';'.
	/// </summary>
	private DeriveNode ParseUndefine()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.UndefineInstruction);

		ExpectWord("undef");
		while (IsWord("children", "type") && !PeekToken().Is(";") && !PeekToken().Is("\\") && !PeekToken().Is("\\\\"))
			AddLeaf(node, GenesySymbol.UndefineModifier);
		node.AddChild(ParseElementReference());
		Expect(";");
		return Close(node, start);
	}

	/// <summary>
	/// True when a modifier word is followed by more of the header (not by a body, a path step or
	/// a call).
	/// </summary>
	private bool HeaderWordFollows()
	{
		GenesyToken next = PeekToken();

		return !(next.Is("{") || next.Is(";") || next.Is("\\") || next.Is("\\\\") || next.Is("(") || (next.Is("[") && !next.Spaced)
			|| next.Kind == GenesyTokenKind.End);
	}

	/// <summary>
	/// TransformDeclaration ::= 'transform' TransformModifier* priorityClause? ElementReference ElementId?
	/// ((TransformBy | TransformThrough) TransformUse? ';' | body).
	/// </summary>
	private DeriveNode ParseTransform()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.TransformDeclaration);

		ExpectWord("transform");
		while (IsWord("direct", "unchecked", "oneway", "nocache", "twoway", "explicit") && HeaderWordFollows())
			AddLeaf(node, GenesySymbol.TransformModifier);
		if (AtPriorityClause())
			node.AddChild(ParsePriorityClause());
		node.AddChild(ParseElementReference(GenesyReferenceContext.Header));
		ParseElementId(node, true);
		if (IsWord("by") || IsWord("through"))
		{
			int clauseStart = _pos;

			if (AcceptWord("by"))
			{
				DeriveNode by = Open(GenesySymbol.TransformBy);

				by.AddChild(ParseElementReference(GenesyReferenceContext.Header));
				node.AddChild(Close(by, clauseStart));
			}
			else
			{
				Take();

				DeriveNode through = Open(GenesySymbol.TransformThrough);

				through.AddChild(ParseTypeName());
				node.AddChild(Close(through, clauseStart));
			}
			if (IsWord("use"))
			{
				int useStart = _pos;
				DeriveNode use = Open(GenesySymbol.TransformUse);

				Take();
				use.AddChild(ParseIdentifierNode());
				node.AddChild(Close(use, useStart));
			}
			Expect(";");
		}
		else
			node.AddChild(ParseBody());
		return Close(node, start);
	}

	/// <summary>
	/// ElementId ::= 'identifier'? Identifier, taken when 'identifier' is written or the name is followed
	/// by '{', ';', 'by', 'through' or a statement keyword.
	/// </summary>
	private void ParseElementId(DeriveNode parent, bool transform)
	{
		int start = _pos;

		if (IsWord("identifier") && AtName(1))
			Take();
		else
		{
			if (Current.Kind != GenesyTokenKind.Ident || STATEMENT_KEYWORDS.Contains(Current.Text) || (transform && IsWord("by", "through")))
				return;

			GenesyToken next = PeekToken();

			if (!(next.Is("{") || next.Is(";") || next.IsWord("by") || next.IsWord("through") || next.IsWord("const")
				|| (next.Kind == GenesyTokenKind.Ident && STATEMENT_KEYWORDS.Contains(next.Text))))
				return;
		}

		DeriveNode id = Open(GenesySymbol.ElementId);

		id.AddChild(ParseIdentifierNode());
		parent.AddChild(Close(id, start));
	}

	/// <summary>
	/// FilterDeclaration ::= 'filter' (FilterTarget | FilterModifier)* priorityClause? ElementReference
	/// ElementId? body.
	/// </summary>
	private DeriveNode ParseFilter()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.FilterDeclaration);

		ExpectWord("filter");
		while (IsWord("children", "value", "recursive", "distinct") && HeaderWordFollows())
			AddLeaf(node, IsWord("children", "value") ? GenesySymbol.FilterTarget : GenesySymbol.FilterModifier);
		if (AtPriorityClause())
			node.AddChild(ParsePriorityClause());
		node.AddChild(ParseElementReference(GenesyReferenceContext.Header));
		ParseElementId(node, false);
		node.AddChild(ParseBody());
		return Close(node, start);
	}

	/// <summary>
	/// OnDeclaration ::= 'on' OnModifier* ElementReference body.
	/// </summary>
	private DeriveNode ParseOn()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.OnDeclaration);

		ExpectWord("on");
		while (IsWord("global", "local") && HeaderWordFollows())
			AddLeaf(node, GenesySymbol.OnModifier);
		node.AddChild(ParseElementReference(GenesyReferenceContext.Header));
		node.AddChild(ParseBody());
		return Close(node, start);
	}

	/// <summary>
	/// InInstruction ::= 'in' 'once'* InLanguage? (InFrom | ExpressionList) ';'.
	/// </summary>
	private DeriveNode ParseIn()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.InInstruction);

		ExpectWord("in");
		while (IsWord("once") && !PeekToken().Is(";") && !PeekToken().Is(","))
			AddLeaf(node, GenesySymbol.InModifier);
		if (IsWord("lang") && AtName(1))
			node.AddChild(ParseLanguage(GenesySymbol.InLanguage));
		if ((IsWord("from") && AtName(1)) || (Current.Kind == GenesyTokenKind.Ident && !Current.Text.Contains('.') && PeekToken().Is("(")))
		{
			int fromStart = _pos;
			DeriveNode from = Open(GenesySymbol.InFrom);

			AcceptWord("from");
			from.AddChild(ParseIdentifierNode());
			Expect("(");
			from.AddChild(ParseExpressionNode());
			Expect(")");
			if (IsWord("as"))
			{
				int asStart = _pos;
				DeriveNode id = Open(GenesySymbol.InIdentifier);

				Take();
				if (Current.Kind != GenesyTokenKind.Variable)
					throw Expected("variable");
				AddLeaf(id, GenesySymbol.VariableReference);
				from.AddChild(Close(id, asStart));
			}
			node.AddChild(Close(from, fromStart));
		}
		else
			node.AddChild(ParseExpressionListNode());
		Expect(";");
		return Close(node, start);
	}

	private DeriveNode ParseLanguage(GenesySymbol symbol)
	{
		int start = _pos;
		DeriveNode node = Open(symbol);

		ExpectWord("lang");
		node.AddChild(ParseIdentifierNode());
		return Close(node, start);
	}

	/// <summary>
	/// OutInstruction ::= 'out' OutModifier* OutLanguage? ExpressionList OutTarget? OutTargetNode? ';'.
	/// </summary>
	private DeriveNode ParseOut()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.OutInstruction);

		ExpectWord("out");
		while (IsWord("adopt", "noadopt") && StartsOperand(PeekToken()))
			AddLeaf(node, GenesySymbol.OutModifier);
		if (IsWord("lang") && AtName(1))
			node.AddChild(ParseLanguage(GenesySymbol.OutLanguage));
		node.AddChild(ParseExpressionListNode());
		if (IsWord("to"))
		{
			int toStart = _pos;
			DeriveNode target = Open(GenesySymbol.OutTarget);

			Take();
			target.AddChild(ParseIdentifierNode());
			if (Accept("("))
			{
				target.AddChild(ParseExpressionNode());
				Expect(")");
			}
			node.AddChild(Close(target, toStart));
		}
		if (IsWord("into"))
		{
			int intoStart = _pos;
			DeriveNode into = Open(GenesySymbol.OutTargetNode);

			Take();
			into.AddChild(ParseElementReference());
			node.AddChild(Close(into, intoStart));
		}
		Expect(";");
		return Close(node, start);
	}

	/// <summary>
	/// EnterInstruction ::= 'enter' 'direct'? '(' ElementReference ')' body.
	/// </summary>
	private DeriveNode ParseEnter()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.EnterInstruction);

		ExpectWord("enter");
		if (IsWord("direct"))
			AddLeaf(node, GenesySymbol.EnterModifier);
		Expect("(");
		node.AddChild(ParseElementReference());
		Expect(")");
		node.AddChild(ParseBody());
		return Close(node, start);
	}

	/// <summary>
	/// MessageInstruction ::= MessageType ExpressionList ';'.
	/// </summary>
	private DeriveNode ParseMessage()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.MessageInstruction);

		AddLeaf(node, GenesySymbol.MessageType);
		node.AddChild(ParseExpressionListNode());
		Expect(";");
		return Close(node, start);
	}

	/// <summary>
	/// UseInstruction ::= 'use' (UseContext | UseElement) ';'.
	/// </summary>
	private DeriveNode ParseUse()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.UseInstruction);

		ExpectWord("use");

		int innerStart = _pos;

		if (IsWord("context") && AtName(1))
		{
			DeriveNode context = Open(GenesySymbol.UseContext);

			Take();
			context.AddChild(ParseIdentifierNode());
			node.AddChild(Close(context, innerStart));
		}
		else
		{
			DeriveNode element = Open(GenesySymbol.UseElement);

			while (IsWord("local", "global", "single", "environment") && HeaderWordFollows())
				AddLeaf(element, GenesySymbol.UseElementModifier);
			element.AddChild(ParseElementReference());
			node.AddChild(Close(element, innerStart));
		}
		Expect(";");
		return Close(node, start);
	}

	/// <summary>
	/// ForUseInstruction ::= 'for' Identifier 'use' Expression ';'.
	/// </summary>
	private DeriveNode ParseForUse()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.ForUseInstruction);

		ExpectWord("for");
		node.AddChild(ParseIdentifierNode());
		ExpectWord("use");
		node.AddChild(ParseExpressionNode());
		Expect(";");
		return Close(node, start);
	}

	/// <summary>
	/// WhenInstruction ::= 'when' ('undefined' | '(' Expression ')') body.
	/// </summary>
	private DeriveNode ParseWhen()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.WhenInstruction);

		ExpectWord("when");
		if (IsWord("undefined"))
			AddLeaf(node, GenesySymbol.BuiltInCondiction);
		else
			node.AddChild(ParseParenthesisedExpression());
		node.AddChild(ParseBody());
		return Close(node, start);
	}

	private DeriveNode ParseParenthesisedExpression()
	{
		Expect("(");

		DeriveNode expression = ParseExpressionNode();

		Expect(")");
		return expression;
	}

	/// <summary>
	/// ForeachInstruction ::= 'foreach' '(' (VariableReference 'in')? Expression ')' body.
	/// </summary>
	private DeriveNode ParseForeach()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.ForeachInstruction);

		ExpectWord("foreach");
		Expect("(");
		if (Current.Kind == GenesyTokenKind.Variable && PeekToken().IsWord("in"))
		{
			AddLeaf(node, GenesySymbol.VariableReference);
			Take();
		}
		node.AddChild(ParseExpressionNode());
		Expect(")");
		node.AddChild(ParseBody());
		return Close(node, start);
	}

	/// <summary>
	/// WhileInstruction ::= 'while' '(' Expression ')' body.
	/// </summary>
	private DeriveNode ParseWhile()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.WhileInstruction);

		ExpectWord("while");
		node.AddChild(ParseParenthesisedExpression());
		node.AddChild(ParseBody());
		return Close(node, start);
	}

	/// <summary>
	/// IfInstruction ::= 'if' '(' Expression ')' body ('else' body)?; else binds to the nearest if.
	/// </summary>
	private DeriveNode ParseIf()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.IfInstruction);

		ExpectWord("if");
		node.AddChild(ParseParenthesisedExpression());
		node.AddChild(ParseBody());
		if (AcceptWord("else"))
			node.AddChild(ParseBody());
		return Close(node, start);
	}

	/// <summary>
	/// ReturnInstruction ::= ReturnMode Expression? ';'.
	/// </summary>
	private DeriveNode ParseReturn()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.ReturnInstruction);

		AddLeaf(node, GenesySymbol.ReturnMode);
		if (!IsSymbol(";"))
			node.AddChild(ParseExpressionNode());
		Expect(";");
		return Close(node, start);
	}

	/// <summary>
	/// SwitchInstruction ::= 'switch' '(' Expression ')' '{' SwitchElement* '}', where
	/// SwitchElement ::= 'when' '(' Expression ')' body.
	/// </summary>
	private DeriveNode ParseSwitch()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.SwitchInstruction);

		ExpectWord("switch");
		node.AddChild(ParseParenthesisedExpression());
		Expect("{");
		while (!IsSymbol("}"))
		{
			int elementStart = _pos;
			DeriveNode element = Open(GenesySymbol.SwitchElement);

			ExpectWord("when");
			element.AddChild(ParseParenthesisedExpression());
			element.AddChild(ParseBody());
			node.AddChild(Close(element, elementStart));
		}
		Expect("}");
		return Close(node, start);
	}

	#endregion

	#region Expressions

	/// <summary>
	/// Expression ::= ExpressionModifier? assignment.
	/// </summary>
	private DeriveNode ParseExpressionNode()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.Expression);

		if (IsWord("dynamic", "static") && StartsOperand(PeekToken()))
			AddLeaf(node, GenesySymbol.ExpressionModifier);
		node.AddChild(ParseAssignment());
		return Close(node, start);
	}

	/// <summary>
	/// ExpressionList ::= Expression (',' Expression)*.
	/// </summary>
	private DeriveNode ParseExpressionListNode()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.ExpressionList);

		node.AddChild(ParseExpressionNode());
		while (Accept(","))
			node.AddChild(ParseExpressionNode());
		return Close(node, start);
	}

	/// <summary>
	/// True when <paramref name="token"/> can begin an operand.
	/// </summary>
	private static bool StartsOperand(GenesyToken token)
	{
		switch (token.Kind)
		{
			case GenesyTokenKind.Ident:
			case GenesyTokenKind.Variable:
			case GenesyTokenKind.Integer:
			case GenesyTokenKind.Decimal:
			case GenesyTokenKind.String:
				return true;
			case GenesyTokenKind.Symbol:
				return token.Text == "(" || token.Text == "[" || token.Text == "." || token.Text == ".." || token.Text == "*"
					|| token.Text == "@" || token.Text == "@@" || token.Text == "!" || token.Text == "#" || token.Text == "&"
					|| token.Text == "${" || token.Text == "-";
			default:
				return false;
		}
	}

	/// <summary>
	/// assignment ::= orExpr ('=' ExpressionModifier? assignment)?, right associative.
	/// </summary>
	private DeriveNode ParseAssignment()
	{
		int start = _pos;
		DeriveNode left = ParseOr();

		if (!IsSymbol("="))
			return left;
		Take();

		DeriveNode node = Open(GenesySymbol.AssignmentExpression);

		node.AddChild(left);
		if (IsWord("dynamic", "static") && StartsOperand(PeekToken()))
			AddLeaf(node, GenesySymbol.ExpressionModifier);
		node.AddChild(ParseAssignment());
		return Close(node, start);
	}

	/// <summary>
	/// Left-nested binary nodes [left, operator, right] of <paramref name="symbol"/> while the current
	/// token is an operator, as <paramref name="atOperator"/> tells.
	/// </summary>
	private DeriveNode ParseBinary(GenesySymbol symbol, GenesySymbol operatorSymbol, Func<DeriveNode> operand, Func<bool> atOperator)
	{
		int start = _pos;
		DeriveNode left = operand();

		while (atOperator())
		{
			DeriveNode node = Open(symbol);

			node.AddChild(left);
			AddLeaf(node, operatorSymbol);
			node.AddChild(operand());
			left = Close(node, start);
		}
		return left;
	}

	private DeriveNode ParseOr()
	{
		return ParseBinary(GenesySymbol.LogicalExpression, GenesySymbol.LogicalOperator, ParseAnd, () => IsWord("or"));
	}

	private DeriveNode ParseAnd()
	{
		return ParseBinary(GenesySymbol.LogicalExpression, GenesySymbol.LogicalOperator, ParseCompare, () => IsWord("and"));
	}

	/// <summary>
	/// CompareExpression ::= addExpr CompareOperator addExpr, with 'is' and 'has' as type checks.
	/// </summary>
	private DeriveNode ParseCompare()
	{
		int start = _pos;
		DeriveNode left = ParseAdd();

		if (!((Current.Kind == GenesyTokenKind.Symbol && COMPARE_OPERATORS.Contains(Current.Text)) || IsWord("is", "has")))
			return left;

		DeriveNode node = Open(GenesySymbol.CompareExpression);

		node.AddChild(left);
		AddLeaf(node, GenesySymbol.CompareOperator);
		node.AddChild(ParseAdd());
		return Close(node, start);
	}

	private DeriveNode ParseAdd()
	{
		return ParseBinary(GenesySymbol.MathExpression, GenesySymbol.MathOperator, ParseMultiply, () => IsSymbol("+") || IsSymbol("-"));
	}

	private DeriveNode ParseMultiply()
	{
		return ParseBinary(GenesySymbol.MathExpression, GenesySymbol.MathOperator, ParseUnary, () => IsSymbol("*") || IsSymbol("/") || IsWord("mod"));
	}

	/// <summary>
	/// UnaryExpression ::= ('not' | 'is') CastExpression.
	/// </summary>
	private DeriveNode ParseUnary()
	{
		if (!IsWord("not", "is") || !StartsOperand(PeekToken()))
			return ParseCast();

		int start = _pos;
		DeriveNode node = Open(GenesySymbol.UnaryExpression);

		AddLeaf(node, GenesySymbol.UnaryOperator);
		node.AddChild(ParseCast());
		return Close(node, start);
	}

	private bool AtCastOperator()
	{
		return IsSymbol(":") || IsSymbol("::") || IsSymbol(":?") || IsSymbol("?");
	}

	/// <summary>
	/// CastExpression ::= PrimaryExpression (CastOperator (BaseReference | TypeName Block?)
	/// (CastBy | CastThrough)? CastUse?)*.
	/// </summary>
	private DeriveNode ParseCast()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.CastExpression);

		node.AddChild(ParsePrimary());
		while (AtCastOperator())
		{
			AddLeaf(node, GenesySymbol.CastOperator);
			if (IsWord("base"))
				AddLeaf(node, GenesySymbol.BaseReference);
			else
			{
				node.AddChild(ParseTypeName());
				if (IsSymbol("{") || (IsWord("const") && PeekToken().Is("{")))
					node.AddChild(ParseBlock());
			}
			if (IsWord("by"))
			{
				int byStart = _pos;
				DeriveNode by = Open(GenesySymbol.CastBy);

				Take();
				by.AddChild(ParseElementReference());
				node.AddChild(Close(by, byStart));
			}
			else if (IsWord("through"))
			{
				int throughStart = _pos;
				DeriveNode through = Open(GenesySymbol.CastThrough);

				Take();
				through.AddChild(ParseTypeName());
				node.AddChild(Close(through, throughStart));
			}
			if (IsWord("use"))
			{
				int useStart = _pos;
				DeriveNode use = Open(GenesySymbol.CastUse);

				Take();
				use.AddChild(ParseIdentifierNode());
				node.AddChild(Close(use, useStart));
			}
		}
		return Close(node, start);
	}

	/// <summary>
	/// PrimaryExpression ::= one primary form, wrapped.
	/// </summary>
	private DeriveNode ParsePrimary()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.PrimaryExpression);

		node.AddChild(ParsePrimaryInner());
		return Close(node, start);
	}

	private DeriveNode ParsePrimaryInner()
	{
		GenesyToken token = Current;
		GenesyToken next = PeekToken();
		bool lambda = !_noLambda;

		switch (token.Kind)
		{
			case GenesyTokenKind.String:
				return ParseLiteral(0);
			case GenesyTokenKind.Integer:
				return ParseLiteral(1);
			case GenesyTokenKind.Decimal:
				return ParseLiteral(2);
			case GenesyTokenKind.Variable:
				if (lambda && next.Is("=>"))
					return ParseLambda();
				break;
			case GenesyTokenKind.Error:
				Take();
				break;
			case GenesyTokenKind.Symbol:
				if (token.Text == "(")
				{
					if (lambda && IsParenthesisedLambda())
						return ParseLambda();
					return ParseGroup();
				}
				if (token.Text == "-" && !next.Spaced && (next.Kind == GenesyTokenKind.Integer || next.Kind == GenesyTokenKind.Decimal))
					return ParseLiteral(next.Kind == GenesyTokenKind.Integer ? 1 : 2);
				break;
			case GenesyTokenKind.Ident:
				if (lambda && next.Is("=>"))
					return ParseLambda();
				switch (token.Text)
				{
					case "true":
					case "false":
						return ParseLiteral(3);
					case "null":
						return ParseLiteral(4);
					case "map":
						if (next.Is("("))
							return ParseMap();
						break;
					case "collect":
						return ParseCollect();
					case "reference":
						if (next.IsWord("filter") || next.IsWord("func") || next.IsWord("transform") || next.IsWord("function"))
							return ParseContentReference();
						break;
					case "inline":
						return ParseInline();
					case "indent":
						return ParseCommand(GenesySymbol.IndentCommand);
					case "newline":
						return ParseCommand(GenesySymbol.LineCommand);
					case "section":
					case "endsection":
						return ParseSection();
				}
				break;
			case GenesyTokenKind.End:
				throw Expected("expression");
		}
		if (!StartsReference(token))
			throw Expected("expression");
		return ParseReferenceExpression();
	}

	private static bool StartsReference(GenesyToken token)
	{
		switch (token.Kind)
		{
			case GenesyTokenKind.Ident:
			case GenesyTokenKind.Variable:
				return true;
			case GenesyTokenKind.Symbol:
				return token.Text == "[" || token.Text == "." || token.Text == ".." || token.Text == "*" || token.Text == "@"
					|| token.Text == "@@" || token.Text == "!" || token.Text == "#" || token.Text == "&" || token.Text == "${";
			default:
				return false;
		}
	}

	/// <summary>
	/// ElementReferenceExpression ::= ElementReference Block?.
	/// </summary>
	private DeriveNode ParseReferenceExpression()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.ElementReferenceExpression);

		node.AddChild(ParseElementReference());
		if (IsSymbol("{") || (IsWord("const") && PeekToken().Is("{")))
			node.AddChild(ParseBlock());
		return Close(node, start);
	}

	/// <summary>
	/// Literal, a leaf whose AltIndex is the kind: 0 string, 1 integer, 2 decimal, 3 boolean, 4 null.
	/// </summary>
	private DeriveNode ParseLiteral(int kind)
	{
		int start = _pos;

		if (IsSymbol("-"))
			Take();
		Take();

		DeriveNode node = Close(Open(GenesySymbol.Literal), start);

		node.AltIndex = kind;
		return node;
	}

	/// <summary>
	/// True when the '(' at the current token closes on a ')' followed by '=>'.
	/// </summary>
	private bool IsParenthesisedLambda()
	{
		int close = MatchingClose(_pos);

		return close > 0 && close + 1 < _tokens.Count && _tokens[close + 1].Is("=>");
	}

	/// <summary>
	/// LambdaExpression ::= (Parameter | '(' ParameterList? ')') '=>' Expression.
	/// </summary>
	private DeriveNode ParseLambda()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.LambdaExpression);

		if (IsSymbol("("))
			ParseParenthesisedParameters(node);
		else
			node.AddChild(ParseParameter());
		Expect("=>");
		node.AddChild(ParseExpressionNode());
		return Close(node, start);
	}

	/// <summary>
	/// GroupExpression ::= '(' ExpressionList ')' ('\' ElementReferenceExpression)?.
	/// </summary>
	private DeriveNode ParseGroup()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.GroupExpression);

		bool noLambda = _noLambda;

		_noLambda = false;
		Expect("(");
		node.AddChild(ParseExpressionListNode());
		Expect(")");
		_noLambda = noLambda;
		if (Accept("\\"))
			node.AddChild(ParseReferenceExpression());
		return Close(node, start);
	}

	/// <summary>
	/// MapExpression ::= 'map' '(' Expression ')' '{' (MapTransform (',' MapTransform)* ','?)? '}', one
	/// MapTransform per entry: (Expression | MapDefault) '=>' Expression.
	/// </summary>
	private DeriveNode ParseMap()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.MapExpression);

		ExpectWord("map");
		node.AddChild(ParseParenthesisedExpression());
		Expect("{");
		while (!IsSymbol("}"))
		{
			int entryStart = _pos;
			DeriveNode entry = Open(GenesySymbol.MapTransform);

			if (IsWord("default") && PeekToken().Is("=>"))
				AddLeaf(entry, GenesySymbol.MapDefault);
			else
			{
				bool noLambda = _noLambda;

				_noLambda = true;
				entry.AddChild(ParseExpressionNode());
				_noLambda = noLambda;
			}
			Expect("=>");
			entry.AddChild(ParseExpressionNode());
			node.AddChild(Close(entry, entryStart));
			if (!Accept(","))
				break;
		}
		Expect("}");
		return Close(node, start);
	}

	/// <summary>
	/// CollectExpression ::= 'collect' CollectModifier* ElementReference CollectOn? ('with' '(' ArgumentList? ')')?.
	/// </summary>
	private DeriveNode ParseCollect()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.CollectExpression);

		ExpectWord("collect");
		while (IsWord("nocache", "recursive", "distinct") && StartsReference(PeekToken()) && !PeekToken().Is("["))
			AddLeaf(node, GenesySymbol.CollectModifier);
		node.AddChild(ParseElementReference());
		if (IsWord("on"))
		{
			int onStart = _pos;
			DeriveNode on = Open(GenesySymbol.CollectOn);

			Take();
			on.AddChild(ParseExpressionListNode());
			node.AddChild(Close(on, onStart));
		}
		if (IsWord("with") && PeekToken().Is("("))
		{
			Take();
			Take();
			if (!IsSymbol(")"))
				node.AddChild(ParseArgumentList());
			Expect(")");
		}
		return Close(node, start);
	}

	/// <summary>
	/// ContentReferenceExpression ::= 'reference' ('filter' | 'func' | 'transform') Identifier ('on' Expression)?.
	/// </summary>
	private DeriveNode ParseContentReference()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.ContentReferenceExpression);

		ExpectWord("reference");

		DeriveNode type = AddLeaf(node, GenesySymbol.ContentReferenceType);

		// The printer writes 'function'; it is read as the source keyword 'func'.
		if (type.Text == "function")
			type.Text = "func";
		node.AddChild(ParseIdentifierNode());
		if (AcceptWord("on"))
			node.AddChild(ParseExpressionNode());
		return Close(node, start);
	}

	/// <summary>
	/// InlineExpression ::= 'inline' Instruction.
	/// </summary>
	private DeriveNode ParseInline()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.InlineExpression);

		ExpectWord("inline");
		node.AddChild(ParseInstructionRequired());
		return Close(node, start);
	}

	/// <summary>
	/// CommandExpression ::= IndentCommand | LineCommand, each ('indent' | 'newline') (IndentSize Integer?)? IndentChars?.
	/// </summary>
	private DeriveNode ParseCommand(GenesySymbol symbol)
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.CommandExpression);
		DeriveNode command = Open(symbol);

		Take();
		if (IsSymbol("+") || IsSymbol("-"))
		{
			AddLeaf(command, GenesySymbol.IndentSize);
			if (Current.Kind == GenesyTokenKind.Integer)
				AddLeaf(command, GenesySymbol.Integer);
		}
		if (Current.Kind == GenesyTokenKind.String)
			AddLeaf(command, GenesySymbol.IndentChars);
		node.AddChild(Close(command, start));
		return Close(node, start);
	}

	/// <summary>
	/// SectionCommand ::= 'section' Expression | SectionEnd ('endsection').
	/// </summary>
	private DeriveNode ParseSection()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.CommandExpression);
		DeriveNode section = Open(GenesySymbol.SectionCommand);

		if (IsWord("endsection"))
			AddLeaf(section, GenesySymbol.SectionEnd);
		else
		{
			Take();
			section.AddChild(ParseExpressionNode());
		}
		node.AddChild(Close(section, start));
		return Close(node, start);
	}

	/// <summary>
	/// ArgumentList ::= Argument (',' Argument)*, Argument ::= 'ref'? Expression.
	/// </summary>
	private DeriveNode ParseArgumentList()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.ArgumentList);

		do
		{
			int argumentStart = _pos;
			DeriveNode argument = Open(GenesySymbol.Argument);

			if (IsWord("ref") && StartsOperand(PeekToken()))
				AddLeaf(argument, GenesySymbol.ArgumentModifier);
			argument.AddChild(ParseExpressionNode());
			node.AddChild(Close(argument, argumentStart));
		}
		while (Accept(","));
		return Close(node, start);
	}

	#endregion

	#region References

	/// <summary>
	/// ElementReference ::= RequireReference | NodeReference | MultiTypeReference | NavigationReference.
	/// </summary>
	private DeriveNode ParseElementReference(GenesyReferenceContext context = GenesyReferenceContext.Expression)
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.ElementReference);
		bool noLambda = _noLambda;

		_noLambda = false;
		if (IsWord("require"))
			node.AddChild(ParseRequireReference());
		else if (IsWord("node") && !PeekToken().Is("\\") && !PeekToken().Is("\\\\"))
			node.AddChild(ParseNodeReference());
		else if (IsSymbol("["))
		{
			int multiStart = _pos;
			DeriveNode multi = Open(GenesySymbol.MultiTypeReference);

			Take();
			if (!IsSymbol("]"))
				multi.AddChild(ParseElementReferenceList());
			Expect("]");
			node.AddChild(Close(multi, multiStart));
		}
		else
			node.AddChild(ParseNavigationReference(context));
		_noLambda = noLambda;
		return Close(node, start);
	}

	/// <summary>
	/// ElementReferenceList ::= ElementReference (',' ElementReference)*.
	/// </summary>
	private DeriveNode ParseElementReferenceList()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.ElementReferenceList);

		node.AddChild(ParseElementReference());
		while (Accept(","))
			node.AddChild(ParseElementReference());
		return Close(node, start);
	}

	/// <summary>
	/// RequireReference ::= 'require' TypeName CreateInstance?.
	/// </summary>
	private DeriveNode ParseRequireReference()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.RequireReference);

		ExpectWord("require");
		node.AddChild(ParseTypeName());
		if (IsSymbol("("))
			node.AddChild(ParseCreateInstance());
		return Close(node, start);
	}

	/// <summary>
	/// NodeReference ::= 'node' Identifier? ('(' ParameterList? ')')?.
	/// </summary>
	private DeriveNode ParseNodeReference()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.NodeReference);

		ExpectWord("node");
		if (AtName())
			node.AddChild(ParseIdentifierNode());
		if (IsSymbol("("))
			ParseParenthesisedParameters(node);
		return Close(node, start);
	}

	/// <summary>
	/// NavigationReference ::= NavigationItem (NavigationMode NavigationItem)*.
	/// </summary>
	private DeriveNode ParseNavigationReference(GenesyReferenceContext context)
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.NavigationReference);

		node.AddChild(ParseNavigationItem(context));
		while (IsSymbol("\\") || IsSymbol("\\\\"))
		{
			AddLeaf(node, GenesySymbol.NavigationMode);
			node.AddChild(ParseNavigationItem(context));
		}
		return Close(node, start);
	}

	/// <summary>
	/// NavigationItem ::= (ThisElement | ParentElement | AnyElement | BaseReference | VariableReference
	/// | SpecificElementValue? SpecificElementGroup ('|' SpecificElementGroup)*) CreateInstance? ElementFilter?.
	/// </summary>
	private DeriveNode ParseNavigationItem(GenesyReferenceContext context)
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.NavigationItem);

		if (IsSymbol("."))
			AddLeaf(node, GenesySymbol.ThisElement);
		else if (IsSymbol(".."))
			AddLeaf(node, GenesySymbol.ParentElement);
		else if (IsSymbol("*"))
			AddLeaf(node, GenesySymbol.AnyElement);
		else if (IsWord("base"))
			AddLeaf(node, GenesySymbol.BaseReference);
		else if (Current.Kind == GenesyTokenKind.Variable)
			AddLeaf(node, GenesySymbol.VariableReference);
		else
		{
			if (IsSymbol("@") || IsSymbol("@@"))
				AddLeaf(node, GenesySymbol.SpecificElementValue);
			node.AddChild(ParseSpecificElementGroup());
			while (IsSymbol("|"))
			{
				Take();
				node.AddChild(ParseSpecificElementGroup());
			}
		}
		if (IsSymbol("(") && context != GenesyReferenceContext.Header)
			node.AddChild(ParseCreateInstance());
		else if (IsSymbol("(") && context == GenesyReferenceContext.Header && !Current.Spaced)
			node.AddChild(ParseCreateInstance());
		if (IsSymbol("[") && !Current.Spaced)
		{
			int filterStart = _pos;
			DeriveNode filter = Open(GenesySymbol.ElementFilter);

			Take();
			filter.AddChild(ParseExpressionNode());
			Expect("]");
			node.AddChild(Close(filter, filterStart));
		}
		return Close(node, start);
	}

	/// <summary>
	/// SpecificElementGroup ::= SpecificElement+, written without spaces; only the first element may be
	/// an unprefixed name.
	/// </summary>
	private DeriveNode ParseSpecificElementGroup()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.SpecificElementGroup);

		node.AddChild(ParseSpecificElement());
		while (!Current.Spaced && (IsSymbol("!") || IsSymbol("#") || IsSymbol("&")))
			node.AddChild(ParseSpecificElement());
		return Close(node, start);
	}

	/// <summary>
	/// SpecificElement ::= SpecificElementNegation? SpecificElementType? SpecificElementIdentifier.
	/// </summary>
	private DeriveNode ParseSpecificElement()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.SpecificElement);

		if (IsSymbol("!"))
			AddLeaf(node, GenesySymbol.SpecificElementNegation);
		if (IsSymbol("#") || IsSymbol("&"))
			AddLeaf(node, GenesySymbol.SpecificElementType);
		if (Current.Kind == GenesyTokenKind.Ident)
			AddLeaf(node, GenesySymbol.SpecificElementIdentifier);
		else if (IsSymbol("${"))
		{
			int idStart = _pos;
			DeriveNode id = Open(GenesySymbol.SpecificElementIdentifier);

			id.AddChild(ParseIdentifierNode());
			node.AddChild(Close(id, idStart));
		}
		else
			throw Expected("name");
		return Close(node, start);
	}

	/// <summary>
	/// CreateInstance ::= '(' ArgumentList? ')'.
	/// </summary>
	private DeriveNode ParseCreateInstance()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.CreateInstance);

		Expect("(");
		if (!IsSymbol(")"))
			node.AddChild(ParseArgumentList());
		Expect(")");
		return Close(node, start);
	}

	/// <summary>
	/// TypeName ::= '#'? Identifier.
	/// </summary>
	private DeriveNode ParseTypeName()
	{
		int start = _pos;
		DeriveNode node = Open(GenesySymbol.TypeName);

		Accept("#");
		node.AddChild(ParseIdentifierNode());
		return Close(node, start);
	}

	/// <summary>
	/// Identifier ::= IDENT | DynamicIdentifier, DynamicIdentifier ::= '${' Expression '}'.
	/// </summary>
	private DeriveNode ParseIdentifierNode()
	{
		int start = _pos;

		if (Current.Kind == GenesyTokenKind.Ident)
			return Leaf(GenesySymbol.Identifier);
		if (!IsSymbol("${"))
			throw Expected("name");

		DeriveNode node = Open(GenesySymbol.Identifier);
		DeriveNode dynamic = Open(GenesySymbol.DynamicIdentifier);
		bool noLambda = _noLambda;

		_noLambda = false;
		Take();
		dynamic.AddChild(ParseExpressionNode());
		Expect("}");
		_noLambda = noLambda;
		node.AddChild(Close(dynamic, start));
		return Close(node, start);
	}

	#endregion

	/// <summary>
	/// Where a reference is read: in an expression a '(' after a path step always starts its arguments;
	/// in a declaration header only a '(' written right after the name does.
	/// </summary>
	private enum GenesyReferenceContext
	{
		Expression,
		Header
	}
}
