namespace Genesy.Nodes;

/// <summary>
/// The output commands of a script. The lower-case name of each is its keyword in the script.
/// </summary>
[Flags]
public enum TextOutCommandType
{
    /// <summary>Ends the line: <c>newline</c>.</summary>
    Newline = 1,
    /// <summary>Changes the indentation only: <c>indent</c>.</summary>
    Indent = 2,
    /// <summary>Opens a named section that a later generation keeps: <c>section</c>.</summary>
    Section = 4,
    /// <summary>Closes the open section: <c>endsection</c>.</summary>
    EndSection = 8,
    /// <summary>A break between output paths; writes nothing.</summary>
    PathBreak = 16
}

/// <summary>
/// A command inside generated output, such as a line break or an indentation change.
/// </summary>
public class TextOutCommand
{
    public TextOutCommandType CommandType { get; set; }

    /// <summary>
    /// The name of the section a <see cref="TextOutCommandType.Section"/> command opens.
    /// </summary>
    public string SectionName { get; set; }

    /// <summary>
    /// The change of indentation applied after the command: positive adds levels, negative
    /// removes them.
    /// </summary>
    public int IndentLevel { get; set; }

    /// <summary>
    /// The text of one added indentation level; null or empty means the writer's default.
    /// </summary>
    public string IndentChars { get; set; }

    public override string ToString()
    {
        return CommandType.ToString().ToLowerInvariant();
    }
}
