/*
 * Declares a tree of edit elements. Each element has a name, a parent, children, and content and
 * value types. Each can find a child by name or resolve a name within a NodeEditContext.
 */
using Talnovia.ServiceModel;
using Genesy.Core.Edit;

namespace Genesy.Nodes;

public interface INodeEditElement : IService
{
    string Name { get; }
    INodeEditElement Parent { get; }

    IEnumerable<INodeEditElement> Elements();

    INodeEditElement ContentType { get; }
    INodeEditElement ValueType { get; }

    INodeEditElement FindChild(string name);

    INodeEditElement ResolveReference(NodeEditContext context, string name);

    IEnumerable<string> Types { get; }
    int IconIndex { get; }
}
