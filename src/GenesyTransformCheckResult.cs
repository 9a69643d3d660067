/*
 * Plain result record pairing a transform with a target type node and a similarity score.
 */
using Genesy.Nodes;

namespace Genesy.Core;

//---------------------------------------------------------------------------------------
//	GenesyTransformCheckResult
public class GenesyTransformCheckResult
{
    public int Similarity;
    public INode TargetTypeNode;
    public IGenesyTransform Transform;
}
