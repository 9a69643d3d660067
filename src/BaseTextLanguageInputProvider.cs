/*
 * Turns a language name and a settings string into parsed containers. The parser is looked up by
 * language, each text reader the subclass supplies is parsed as a container, and the non-null
 * results are collected in order.
 */
using Talnovia.ServiceModel;
using Genesy.Nodes;

namespace Genesy.Core;

public abstract class BaseTextLanguageInputProvider : IGenesyInputProvider
{
    public System.Collections.IEnumerable LoadInput(string settings, string language)
    {
        ILanguageParser parser;
        try
        {
            parser = Context.Require<ILanguageParser>(language);
        }
        catch (ArgumentException exception)
        {
            throw new ArgumentException($"Language '{language}' not found.", exception);
        }

        var result = new List<object>();

        foreach (var reader in CreateTextReaders(settings))
        {
            try
            {
                var container = parser.Parse(reader, LanguageParseFlags.Container);
                if (container != null)
                {
                    result.Add(container);
                }
            }
            finally
            {
                // Each reader is disposed right after its parse, even when parsing throws.
                reader.Dispose();
            }
        }

        return result;
    }

    protected abstract IEnumerable<TextReader> CreateTextReaders(string settings);
    public abstract string Name { get; }
}
