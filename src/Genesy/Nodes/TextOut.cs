namespace Genesy.Nodes;

/// <summary>
/// A run of plain text inside generated output.
/// </summary>
public sealed class TextOut
{
    private readonly string _text;

    public TextOut(string text)
    {
        _text = text ?? string.Empty;
    }

    /// <summary>
    /// Returns the text itself, so that writers that format objects write the text.
    /// </summary>
    public override string ToString()
    {
        return _text;
    }
}
