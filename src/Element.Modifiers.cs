/*
 * Declares the modifier and mode enums for language elements such as alias, block, define, filter,
 * function, tag, transform, use and var. Enums marked [Flags] combine with bitwise OR.
 * GenesyDefineCacheMode, GenesyDefineContentMode, GenesyEnterModifier, GenesyFunctionType and
 * GenesyTagMode each hold one option.
 */
namespace Genesy.Core;

[Flags] public enum GenesyAliasModifier
{
    None = 0,
    NoCache = 1
}

[Flags] public enum GenesyBlockModifier
{
    None = 0,
    Const = 1
}

public enum GenesyBoxModifier
{
    None = 0,
    Parallel = 2,
    Isolate = 4
}

public enum GenesyDefineCacheMode
{
    None, NoValidate, Never
}

public enum GenesyDefineContentMode
{
    None, Out, In, Exec
}

[Flags] public enum GenesyDefineContentTarget
{
    None = 0,
    Children = 1,
    Value = 2
}

[Flags] public enum GenesyDefineFlags
{
    None = 0,
    GlobalChildren = 1
}

/// <summary>
/// Each member holds its own bit, so a define can carry several at once; for example, Param |
/// Global | Const is 0x809.
/// </summary>
[Flags] public enum GenesyDefineModifier
{
    None = 0,
    Param = 0x1,
    Merge = 0x2,
    Override = 0x4,
    Global = 0x8,
    Local = 0x10,
    Child = 0x20,
    SelfExplicit = 0x40,
    SelfImplicit = 0x80,
    InstanceOnly = 0x100,
    NoAdoptSelf = 0x200,
    NoAdoptChildren = 0x400,
    Const = 0x800,
    InheritParam = 0x1000,
    NoInherit = 0x2000,
    Once = 0x4000,
    Many = 0x8000,
    Dynamic = 0x10000,
    Extension = 0x200000,
    Distinct = 0x400000,
    Content = 0x800000
}

public enum GenesyEnterModifier
{
    None, Direct
}

[Flags] public enum GenesyExecModifier
{
    None = 0
}

/// <summary>
/// The four options combine; for example, Children | Recursive is 5.
/// </summary>
[Flags] public enum GenesyFilterModifier
{
    None = 0,
    Children = 1,
    Value = 2,
    Recursive = 4,
    Distinct = 8
}

[Flags] public enum GenesyFormalArgumentModifier
{
    None = 0,
    Reference = 1,
    Params = 2,
    Required = 4,
    Global = 8
}

[Flags] public enum GenesyFunctionModifier
{
    None = 0,
    Local = 1,
    Global = 2,
    Inline = 4,
    Dynamic = 8
}

public enum GenesyFunctionType
{
    None, Function, Procedure
}

[Flags] public enum GenesyInModifier
{
    None = 0,
    Once = 1
}

[Flags] public enum GenesyOnModifier
{
    None = 0,
    Global = 1,
    Local = 2
}

[Flags] public enum GenesyOutModifier
{
    None = 0,
    Adopt = 1,
    NoAdopt = 2
}

[Flags] public enum GenesyPropertyModifier
{
    None = 0,
    Param = 1
}

public enum GenesyTagMode
{
    None, Tag, Untag
}

[Flags] public enum GenesyTagModifier
{
    None = 0,
    Local = 1,
    Static = 2
}

[Flags] public enum GenesyTransformFlags
{
    None = 0,
    Explicit = 1
}

/// <summary>
/// Members are single bits from 1 to 32 and combine; for example, Direct | NoCache is 3.
/// </summary>
[Flags] public enum GenesyTransformModifier
{
    None = 0,
    Direct = 1,
    NoCache = 2,
    TwoWay = 4,
    OneWay = 8,
    Unchecked = 16,
    Explicit = 32
}

/// <summary>
/// Children and Type combine, and both together give 3.
/// </summary>
[Flags] public enum GenesyUndefineModifier
{
    None = 0,
    Children = 1,
    Type = 2
}

/// <summary>
/// Local, Global, Single and Environment are separate bits; for example, Local | Single is 5.
/// </summary>
[Flags] public enum GenesyUseModifier
{
    None = 0,
    Local = 1,
    Global = 2,
    Single = 4,
    Environment = 8
}

/// <summary>
/// Reference, Global and Out combine; for example, Reference | Out is 5.
/// </summary>
[Flags] public enum GenesyVarModifier
{
    None = 0,
    Reference = 1,
    Global = 2,
    Out = 4
}
