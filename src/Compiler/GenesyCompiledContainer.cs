/*
 * Base compiled container whose virtual Content returns an empty sequence unless a subclass
 * overrides it.
 */
namespace Genesy.Core.Compiler;

public class GenesyCompiledContainer
{
    public virtual IEnumerable<GenesyCompiledElement> Content()
    {
        return Enumerable.Empty<GenesyCompiledElement>();
    }
}
