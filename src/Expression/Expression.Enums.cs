/*
 * Declares the expression enums. These are argument passing, cast modes, comparison, logical, math
 * and unary operators, content reference kinds, and evaluation and expression flags.
 */
namespace Genesy.Core.Expression;

public enum GenesyArgumentModifier
{
    None, Reference
}

[Flags] public enum GenesyCastMode
{
    None = 0,
    ChildElement = 1,
    Transform = 2,
    Test = 4,
    Base = 8,
    Optional = 16,
    Explicit = 32,
    /// <summary>
    /// Both equals 3, so HasFlag(ChildElement) and HasFlag(Transform) are each true for it.
    /// </summary>
    Both = ChildElement | Transform
}

public enum GenesyCompareOperator
{
    Equals, NotEquals, Greater, Less, GreaterOrEquals, LessOrEquals
}

public enum GenesyContentReferenceType
{
    None, Filter, Transform, Function
}

/// <summary>
/// Evaluation flags are single bits from 1 to 16 and combine; for example, NoDynamic | NoStatic is
/// 12.
/// </summary>
[Flags] public enum GenesyExpressionEvalFlags
{
    None = 0,
    Assignment = 1,
    NoAggregate = 2,
    NoDynamic = 4,
    NoStatic = 8,
    DynamicKeepEnvironment = 16
}

[Flags] public enum GenesyExpressionFlags
{
    None = 0,
    DebugBreak = 1,
    Dynamic = 2,
    Static = 4
}

public enum GenesyLogicalOperator
{
    Unknown, And, Or
}

public enum GenesyMathOperator
{
    Unknown, Add, Subtract, Divide, Multiply, Module
}

public enum GenesyUnaryOperator
{
    Unknown, Not, Is
}
