/*
 * Adds a required check for whether a container element is constant.
 */
using Genesy.Nodes;
using ParserNet;

namespace Genesy.Core;

public abstract class GenesyComponentElement : GenesyContainer
{
	public abstract bool IsCostant();
}
