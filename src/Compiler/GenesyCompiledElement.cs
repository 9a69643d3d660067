/*
 * Empty base type for the items that compiled containers yield from Content.
 */
namespace Genesy.Core.Compiler;

public class GenesyCompiledElement
{
}
