/*
 * Base for element node parts, carrying the environment, source component, source node and an
 * order number.
 */
namespace Genesy.Core;

public abstract class GenesyElementNodePart
{
    public GenesyEnvironment Environment;
    public GenesyElementNodeComponent SourceComponent;
    public GenesyElementNode SourceNode;
    public int Order;
}
