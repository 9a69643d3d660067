/*
 * Declares the enums and flag structs used by the execution context. They cover execution request,
 * result and status codes, context block and snapshot options, parameter creation and parameter
 * options, navigation, resolution and reference options, and the classification and unload reasons
 * of element node components. Most of the enums are marked [Flags] and combine with bitwise OR.
 * GenesyExecuteRequest, GenesyExecutionResult, GenesyReferenceType and the other enums without the
 * attribute each hold one choice.
 */
using System.Xml.Serialization;
using Talnovia.ServiceModel;
using Genesy.Nodes;

namespace Genesy.Core;

public enum GenesyExecuteRequest
{
    None = 0x0,
    Execute = 0x1
}

public enum GenesyExecutionResult
{
    None, Normal, Error, Break, Return, Continue
}

public enum GenesyExecutionStatus
{
    Executing, Error, Terminating
}

/// <summary>
/// Each member is a distinct power of two, so one block can carry several at once; for example,
/// NewScope | Closed gives 6.
/// </summary>
[Flags] public enum GenesyContextBlockFlags
{
    None = 0,
    NodeValue = 1,
    NewScope = 2,
    Closed = 4,
    Filtering = 8,
    NoRestore = 16,
    Import = 32
}

[Flags] public enum GenesyContextFlags
{
    None = 0
}

[Flags] public enum GenesyContextSnapeshotFlags
{
    None = 0,
    CopyReferences = 1
}

public enum GenesyParameterCreation
{
    OnlyExisting, CreateIfNotExists, CreateAlways
}

[Flags] public enum GenesyParameterFlags
{
    None = 0,
    Reference = 1,
    ReadOnly = 2,
    UserCall = 4,
    Unchecked = 8,
    Global = 16
}

[Flags] public enum GenesyParameterType
{
    None = 0,
    Variable = 1,
    Argument = 2,
    System = 3
}

[Flags] public enum GenesyNavigationFlags
{
    None = 0,
    NoGlobal = 1,
    NoLoop = 2
}

[Flags] public enum GenesyResolveFlags
{
    None = 0,
    NoCache = 4,
    Optional = 8,
    NoArguments = 16,
    SimpleNameSingle = 32
}

[Flags] public enum GenesyResolverFlags
{
    None = 0,
    AllowCache = 1
}

[Flags] public enum GenesyReferenceFlags
{
    None = 0,
    AllowCache = 1,
    DynamicIdentifiers = 2,
    CreateInstance = 4
}

public enum GenesyReferenceType
{
    Unknown = 0x0,
    Simple = 1,
    WithArguments = 2,
    /// <summary>
    /// SimpleName and SimpleType both include the Simple bit. A test (type &amp;
    /// GenesyReferenceType.Simple) != 0 is therefore true for Simple, SimpleName and SimpleType,
    /// and false for WithArguments (2), Variable (0x10) and Any (0x20).
    /// </summary>
    SimpleName = 0x4 | Simple, //5
    SimpleType = 0x8 | Simple, //9
    Variable = 0x10,
    Any = 0x20
}

public enum GenesyReturnMode
{
    None, Return, Break, Continue
}

/// <summary>
/// Component kinds occupy single bits from 1 to 128, so one component can be, for instance, Primary
/// | Inherit, which is 10.
/// </summary>
[Flags] public enum GenesyElementNodeComponentType
{
    None = 0,
    Main = 1,
    Primary = 2,
    Secondary = 4,
    Inherit = 8,
    Transform = 16, // 0x00000010
    Self = 32, // 0x00000020
    Dynamic = 64, // 0x00000040
    NoName = 128 // 0x00000080
}

public enum GenesyElementNodeUnloadReason
{
    NewComponet, ParentChanged, AvailabilityChanged, CacheInvalid, None
}

/// <summary>
/// This is a mutable struct, so assigning it or passing it by value copies every field. Setting
/// IsExecuting on a copy leaves the original unchanged.
/// </summary>
public struct GenesyElementNodeComponentFlags
{
    public GenesyElementNodeComponentType Type;
    public bool IsInheritLoaded;
    public bool IsInherit;
    public bool IsDynamic;
    public bool IsExecuting;
    public bool IsExecuted;
    public bool IsPending;
    public bool IsNoName;
}

public struct GenesyNodeTypeFlags
{
    public bool IsSelfLoaded;
    public bool IsSelfLoading;
    public bool IsNoSelf;
}
