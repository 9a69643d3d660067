namespace Genesy.Lex;

/// <summary>
/// The type of the per-flow scanner slot of the editor's resolution helpers. Nothing scans through
/// it yet, so it has no members.
/// </summary>
public sealed class SimpleLexScanner
{
}
