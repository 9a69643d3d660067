namespace Genesy.Nodes;

/// <summary>
/// A run of plain text inside generated output. As a value provider it yields its text, so text
/// that a transform wrote is a string again when it is loaded into a typed variable.
/// </summary>
public sealed class TextOut : IValueProvider
{
    private readonly string _text;

    public TextOut(string text)
    {
        _text = text ?? string.Empty;
    }

    public object Value(Type requiredType)
    {
        return _text;
    }

    /// <summary>
    /// Returns the text itself, so that writers that format objects write the text.
    /// </summary>
    public override string ToString()
    {
        return _text;
    }
}
