/*
 * Tags a method with an optional name and inline name, set through constructors or as named
 * properties.
 */
using System;

namespace Genesy.Core;

[AttributeUsage(AttributeTargets.Method)]
public sealed
    class GenesyFunctionAttribute
    : System.Attribute
{
    /// <summary>
    /// Leaves both Name and InlineName null.
    /// </summary>
    public GenesyFunctionAttribute()
    { }

    public GenesyFunctionAttribute(string name)
    {
        Name = name;
    }

    public GenesyFunctionAttribute(string name, string inlineName)
    {
        Name = name;
        InlineName = inlineName;
    }

    public string Name  { get; set; }
    public string InlineName  { get; set; }

}
