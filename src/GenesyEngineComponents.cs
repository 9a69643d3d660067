/*
 * Two plain data holders: a transform with its type node and similarity score, and a context
 * paired with a parser.
 */
using Genesy.Nodes;

namespace Genesy.Core;

public class BestTransformInfo
{
	public GenesyElementNodeTransform Transform;
	public INode TypeNode;
	public int Similarity;
}

public class GenesyEngineComponents
{
	public GenesyContext Context;
	public ILanguageParser Parser;
}
