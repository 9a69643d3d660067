/*
 * Uses the settings string itself as the input text, handing the base parser a single reader over
 * it.
 */
using System.Extension;
using Talnovia.ServiceModel;

namespace Genesy.Core;

[Catalogable("text")]
public class StringInputProvider : BaseTextLanguageInputProvider
{
    protected override IEnumerable<TextReader> CreateTextReaders(string settings)
    {
        return SingleEnumerable.Create(new StringReader(settings));
    }

    public override string Name => "text";
}
