/*
 * Declares the filter, transform, transform-cache and resolution-context contracts. Filters pair
 * ApplyFilter with CanFilter, and transforms pair Transform with Check; both also expose a name
 * and a Priority. The transform cache stores and reads output keyed by source node, target type
 * and transform name.
 */
using Genesy.Nodes;

namespace Genesy.Core;

public interface IGenesyFilter
{
    string Name { get; }
    GenesyExecutionResult ApplyFilter(INode node, GenesyEnvironment environment);

    bool CanFilter(INode node);

    int Priority { get; }
}

public interface IGenesyTransform
{
    string Name { get; }
    INodeResult Transform(INode node, GenesyReference targetType, INode targetTypeNode);
    GenesyTransformCheckResult Check(INode node, GenesyReference targetType, INode targetTypeNode);
    int Priority { get; }
}

public interface IGenesyTransformCache
{
    void WriteTransformCache(INode sourceNode, GenesyReference targetType, string transformName, GenesyOutputContainer value);
    GenesyOutputContainer ReadTransformCache(INode sourceNode, GenesyReference targetType, string transformName);
}

public interface IGenesyResolutionContextProvider
{
    GenesyResolutionContext ResolutionContext { get; }
}
