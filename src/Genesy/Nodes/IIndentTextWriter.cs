namespace Genesy.Nodes;

/// <summary>
/// A text output that indents its lines.
/// </summary>
public interface IIndentTextWriter
{
    IIndentTextWriter Write(string text);

    /// <summary>
    /// Writes the text and ends the line.
    /// </summary>
    IIndentTextWriter WriteLine(string text);
}
