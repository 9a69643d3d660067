using System.IO;
using Talnovia.ServiceModel;

namespace Genesy.Nodes;

/// <summary>
/// The "TextLines" language: plain text, one node per line. The result is a node named TextLines
/// with one constant child per line, holding the line's text without its line end.
/// </summary>
[Catalogable("TextLines")]
public sealed class TextLinesParser : ILanguageParser
{
    public object Parse(TextReader reader, LanguageParseFlags flags)
    {
        var result = new GenericNode("TextLines");

        string line;
        while ((line = reader.ReadLine()) != null)
            result.AppendChild(ConstantNode.Create(line), NodeParentDisposition.Always);

        return result;
    }
}
