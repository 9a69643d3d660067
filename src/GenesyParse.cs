/*
 * Declares the expression-parse flags and the modes for parsing a reference.
 * KeepNavigationReference implicitly takes the value 1.
 */
namespace Genesy.Core;

[Flags]
public enum GenesyParseExpressionFlags
{
    None,
    KeepNavigationReference,
}

public enum GenesyParseReferenceMode
{
    Auto,
    Type,
    Name,
    Navigation
}
