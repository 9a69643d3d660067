namespace Genesy.Nodes.Serialization;

/// <summary>
/// How a member named by <see cref="SerializerOperationAttribute"/> is serialized.
/// </summary>
public enum SerializerOperationMode
{
    /// <summary>The member becomes an element of its own.</summary>
    Element,
    /// <summary>The member becomes an attribute of the object's element.</summary>
    Attribute
}

/// <summary>
/// Describes how the serializer writes and reads a class: either a script of operations, one per
/// line, or one member with its mode.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
public sealed class SerializerOperationAttribute : Attribute
{
    public SerializerOperationAttribute(string script)
    {
        Script = script;
    }

    public SerializerOperationAttribute(string member, SerializerOperationMode mode)
    {
        Member = member;
        Mode = mode;
    }

    /// <summary>The operation script; null when a member is given.</summary>
    public string Script { get; }

    /// <summary>The member name; null when a script is given.</summary>
    public string Member { get; }

    public SerializerOperationMode Mode { get; }
}

/// <summary>
/// Keeps the serializer away from a member.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
public sealed class SerializerIgnoreAttribute : Attribute
{
}
