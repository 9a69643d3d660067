/*
 * Bundles an element, its edit element and the edit root. One constructor reads Element from the
 * edit element's MainDefine. The other looks the edit element up through GenesyEditCore from the
 * element's parent container.
 */
using Genesy.Nodes;

namespace Genesy.Core.Edit;

public class NodeEditContext
{
    public IGenesyParsable Element;
    public INodeEditElement EditElement;
    public INodeEditElement Root;

    public NodeEditContext()
    {
    }

    public NodeEditContext(INodeEditElement root, GenesyEditElement editElement)
    {
        Root = root;
        EditElement = editElement;

        // A null edit element leaves Element unset as null.
        if (editElement != null)
        {
            Element = editElement.MainDefine;
        }
    }

    public NodeEditContext(INodeEditElement root, IGenesyParsable element, bool allowPartial)
    {
        Root = root;
        Element = element;
        EditElement = GenesyEditCore.GetEditElement(root, GenesyEditCore.GetParentContainer(element), allowPartial);
    }
}
