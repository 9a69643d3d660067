/*
 * Holds a continue flag together with a sequence of nodes as one plain result object.
 */
using Genesy.Nodes;

namespace Genesy.Core;

//---------------------------------------------------------------------------------------
//	GenesyCollectResult
public class GenesyCollectResult
{
	public bool Continue;
	public IEnumerable<INode> Nodes;
}
