/*
 * Declares a three-member navigation value mode with None as the zero default.
 */
namespace Genesy.Core.Expression;

public enum GenesyNavigationValueMode
{
    None, Value, ValueOrChildType
}
