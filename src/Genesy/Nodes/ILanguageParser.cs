using System.IO;

namespace Genesy.Nodes;

/// <summary>
/// A parser of one input language.
/// </summary>
public interface ILanguageParser
{
    /// <summary>
    /// Parses the text read from the reader and returns what the language builds from it.
    /// </summary>
    object Parse(TextReader reader, LanguageParseFlags flags);
}

/// <summary>
/// The result of a parse.
/// </summary>
public interface IParseResult
{
    /// <summary>
    /// True when the parse stopped early and the result covers only part of the text.
    /// </summary>
    bool IsPartial { get; set; }
}

/// <summary>
/// An object built by a language parser from a node of its derivation tree.
/// </summary>
public interface ILanguageElement
{
    string LanguageName { get; }

    /// <summary>
    /// The derivation node the object was built from.
    /// </summary>
    ParserNet.DeriveNode ParseNode { get; }
}

/// <summary>
/// What a parse is done for.
/// </summary>
[Flags]
public enum LanguageParseFlags
{
    None = 0,
    /// <summary>The result is loaded as an input container.</summary>
    Container = 1,
    /// <summary>Syntax errors are reported.</summary>
    Error = 2,
    /// <summary>The parse runs for an editor that shows its progress.</summary>
    Progress = 4
}
