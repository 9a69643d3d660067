using System.Globalization;
using System.IO;

namespace Genesy.Nodes;

/// <summary>
/// Writes text through to a <see cref="TextWriter"/> and indents every line by
/// <see cref="IndentLevel"/> times the indent text. The indentation is written lazily, just before
/// the first text after a line end, so a level changed right after a line end applies to the next
/// line. Every write returns the writer, so calls chain.
/// </summary>
public class IndentTextWriter : IIndentTextWriter
{
    private const string DefaultIndent = "    ";

    private readonly TextWriter _writer;
    private readonly string _indent;
    private int _indentLevel;
    private bool _isNewLine = true;

    public IndentTextWriter(TextWriter writer)
        : this(writer, null)
    {
    }

    /// <summary>
    /// The indent text is written once per level; null or empty means four spaces.
    /// </summary>
    public IndentTextWriter(TextWriter writer, string indent)
    {
        _writer = writer ?? throw new ArgumentNullException(nameof(writer));
        _indent = string.IsNullOrEmpty(indent) ? DefaultIndent : indent;
    }

    /// <summary>
    /// The writer the text goes to.
    /// </summary>
    public TextWriter Writer
    {
        get { return _writer; }
    }

    /// <summary>
    /// The number of indent texts in front of each line; never below 0.
    /// </summary>
    public int IndentLevel
    {
        get { return _indentLevel; }
        set { _indentLevel = Math.Max(0, value); }
    }

    /// <summary>
    /// Writes the text. Each line end inside it ("\n") starts a new, indented, line.
    /// </summary>
    public IndentTextWriter Write(string text)
    {
        if (string.IsNullOrEmpty(text))
            return this;

        var start = 0;
        while (start < text.Length)
        {
            var end = text.IndexOf('\n', start);
            var length = (end < 0 ? text.Length : end + 1) - start;

            var segment = text.AsSpan(start, length);
            // A bare line end gets no indentation, so empty lines stay empty.
            if (!segment.TrimEnd("\r\n").IsEmpty)
                WriteIndent();
            _writer.Write(segment);

            if (end < 0)
                break;

            _isNewLine = true;
            start = end + 1;
        }

        return this;
    }

    public IndentTextWriter Write(char value)
    {
        if (value != '\r' && value != '\n')
            WriteIndent();
        _writer.Write(value);
        if (value == '\n')
            _isNewLine = true;

        return this;
    }

    /// <summary>
    /// Writes the value formatted with the invariant culture; null writes nothing.
    /// </summary>
    public IndentTextWriter Write(object value)
    {
        if (value == null)
            return this;

        return Write(string.Format(CultureInfo.InvariantCulture, "{0}", value));
    }

    /// <summary>
    /// Ends the line with the wrapped writer's line end.
    /// </summary>
    public IndentTextWriter WriteLine()
    {
        _writer.Write(_writer.NewLine);
        _isNewLine = true;

        return this;
    }

    public IndentTextWriter WriteLine(string text)
    {
        return Write(text).WriteLine();
    }

    /// <summary>
    /// Writes the arguments formatted with the invariant culture.
    /// </summary>
    public IndentTextWriter WriteFormat(string format, params object[] args)
    {
        return Write(string.Format(CultureInfo.InvariantCulture, format, args));
    }

    IIndentTextWriter IIndentTextWriter.Write(string text)
    {
        return Write(text);
    }

    IIndentTextWriter IIndentTextWriter.WriteLine(string text)
    {
        return WriteLine(text);
    }

    public override string ToString()
    {
        return _writer.ToString();
    }

    private void WriteIndent()
    {
        if (!_isNewLine)
            return;

        _isNewLine = false;
        for (var i = 0; i < _indentLevel; i++)
            _writer.Write(_indent);
    }
}
