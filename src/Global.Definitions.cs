/*
 * Declares shared contracts and enums. They cover a function resolver queried by name and context
 * node, a clearable text writer, a unique-identifier service keyed by base name and seed, message
 * and output kinds, and collect options.
 */
using System.Runtime.CompilerServices;
using Talnovia.ServiceModel;
using Genesy.Nodes;

namespace Genesy.Core;

public interface IGenesyFunctionResolver
{
    IGenesyFunction ResolveFunction(string name, INode contextNode);
}

public interface ITextWriterClear
{
    void Clear();
}

/// <summary>
/// Next takes a base name and a seed. Reset clears the state for one base name, and ResetAll clears
/// it for every base name.
/// </summary>
public interface IGenesyUniqueIdentifier : IService
{
    string Next(string baseName, object seed);
    void Reset(string baseName);
    void ResetAll();
}

public enum GenesyMessageType
{
    Info,
    Warning,
    Error
}

public enum GenesyOutputReason
{
    None,
    Transform,
    Property,
    Function,
    Filter,
    Collector,
    Uid
}

public enum GenesyOutputType
{
    None,
    Text,
    Nodes,
    Misc
}

/// <summary>
/// Collect flags combine; for example, Recursive | Distinct is 6.
/// </summary>
[Flags] public enum GenesyCollectFlags
{
    None = 0,
    NoCache = 1,
    Recursive = 2,
    Distinct = 4
}

public enum GenesyCollectorModifier
{
    None, NoCache
}
