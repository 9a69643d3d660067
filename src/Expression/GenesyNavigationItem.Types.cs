/*
 * Declares the kinds of navigation steps and a specific-element selector. The selector pairs an
 * identifier with its kind (name, type name or tag) and a NotMode switch.
 */
using System.Collections.Frozen;
using Talnovia.ServiceModel;
using Genesy.Nodes;
using ParserNet;

namespace Genesy.Core.Expression;

public enum GenesyNavigationItemType
{
    This, Unspecified, Parent, Any, Variable, Specific, Base
}

public enum GenesySpecificElementType
{
    Name, TypeName, Tag
}

public struct GenesySpecificElement
{
    public bool NotMode;
    public GenesySpecificElementType ElementType;
    public GenesyIdentifier Identifier;
}

/// <summary>
/// Normal is the zero default, and Loop is bit 1.
/// </summary>
[Flags] public enum GenesyNavigationItemMode
{
    Normal = 0,
    Loop = 1
}

[Flags] public enum GenesyNavigationItemFlags
{
    None,
    CreateInstance = 1,
}
