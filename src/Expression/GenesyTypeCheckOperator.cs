namespace Genesy.Core.Expression;

/// <summary>
/// Operator of a type check expression.
/// </summary>
public enum GenesyTypeCheckOperator
{
    /// <summary>
    /// Not specified.
    /// </summary>
    Unspecified,

    /// <summary>
    /// is: the value is of the given type.
    /// </summary>
    Is,

    /// <summary>
    /// has: the value has the given member or value.
    /// </summary>
    Has
}
