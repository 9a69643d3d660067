namespace Genesy.Core.Expression;

/// <summary>
/// 类型指定符
/// </summary>
public enum GenesyTypeCheckOperator
{
    /// <summary>
    /// 未指定
    /// </summary>
    Unspecified,

    /// <summary>
    /// 是
    /// </summary>
    Is,

    /// <summary>
    /// 包含
    /// </summary>
    Has
}
