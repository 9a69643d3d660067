using System.Collections.Concurrent;
using System.IO;

namespace Genesy.Nodes;

/// <summary>
/// A language parser that hands each parse to a parser of type <typeparamref name="T"/>. Parsers
/// keep state while they parse, so each parse takes one to itself: a parser left over by an
/// earlier parse, or else a new one. Parses may run on several threads at once.
/// </summary>
public sealed class LanguageParserCache<T> : ILanguageParser
    where T : class, ILanguageParser, new()
{
    private readonly ConcurrentBag<T> _parsers = new ConcurrentBag<T>();

    public object Parse(TextReader reader, LanguageParseFlags flags)
    {
        if (!_parsers.TryTake(out var parser))
            parser = new T();

        try
        {
            return parser.Parse(reader, flags);
        }
        finally
        {
            _parsers.Add(parser);
        }
    }
}
