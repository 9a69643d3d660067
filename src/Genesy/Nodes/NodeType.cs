namespace Genesy.Nodes;

/// <summary>
/// One type of a node: the type name and its level in the node's type hierarchy, 0 being the
/// node's own type.
/// </summary>
public class NodeType
{
    public string Name { get; set; }

    public int Level { get; set; }

    public override string ToString()
    {
        return Name;
    }
}
