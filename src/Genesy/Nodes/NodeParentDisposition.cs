namespace Genesy.Nodes;

/// <summary>
/// Tells whether a node that is appended somewhere gets the new place as its parent. None means
/// "not given", and the receiver chooses; only <see cref="Always"/> forces the adoption.
/// </summary>
public enum NodeParentDisposition
{
    /// <summary>Not given: the receiver applies its default.</summary>
    None = 0,
    /// <summary>The node is adopted: its parent becomes the receiver.</summary>
    Always = 1,
    /// <summary>The node keeps its parent; a node without one is adopted.</summary>
    Preserve = 2,
    /// <summary>Output that describes the model rather than being part of it.</summary>
    Metadata = 3,
    /// <summary>The node is shared between places and keeps its parent.</summary>
    Shared = 4,
    /// <summary>The node is referenced, not owned, by the receiver.</summary>
    Reference = 5,
    /// <summary>The node is looked at as a child of its own parent.</summary>
    Child = 6,
    /// <summary>The receiver is a container that groups nodes for a query.</summary>
    HardParent = 7,
    /// <summary>The receiver lists nodes without taking them over.</summary>
    Normal = 8,

    /// <summary>The script's <c>adopt</c> modifier: the same as <see cref="Always"/>.</summary>
    Adopt = Always,
    /// <summary>The script's <c>noadopt</c> modifier: the same as <see cref="Preserve"/>.</summary>
    NoAdopt = Preserve,
    /// <summary>No modifier: the same as <see cref="None"/>.</summary>
    Default = None
}
