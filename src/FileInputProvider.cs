/*
 * Opens every file that matches a path pattern as a text reader for the base parser.
 */
using Talnovia.ServiceModel;

namespace Genesy.Core;

[Catalogable("file")]
public class FileInputProvider : BaseTextLanguageInputProvider
{
    protected override IEnumerable<TextReader> CreateTextReaders(string settings)
    {
        var directory = string.Empty;
        if (!Path.IsPathRooted(settings))
        {
            var document = GenesyCore.GetDocument(GenesyContext.Current.ActiveElement!);
            if (document != null)
            {
                // The platform's separator is appended.
                directory = Path.GetDirectoryName(document.FileName) + Path.DirectorySeparatorChar;
            }
        }

        var relativePath = directory + settings.Replace('\\', '/');

        var fileName = Path.GetFileName(relativePath);
        var filePath = Path.GetDirectoryName(relativePath);

        var result = new List<TextReader>();

        // The last path segment acts as a search pattern, so it may hold wildcards.
        foreach (var examinedFile in Directory.GetFiles(filePath, fileName))
        {
            result.Add(new StreamReader(Path.GetFullPath(examinedFile)));
        }

        return result;
    }

    public override string Name => "file";
}
