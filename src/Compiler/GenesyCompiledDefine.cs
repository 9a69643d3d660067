/*
 * Compiled define that inherits the container's empty Content and adds no members.
 */
namespace Genesy.Core.Compiler;

public class GenesyCompiledDefine : GenesyCompiledContainer
{
}
