/*
 * Declares the global catalog service. It registers built-in and inline functions by name, each
 * with a target object and a reflected MethodInfo, and it registers node resolvers. Callers can
 * list these or fetch them by name. Every function's Execute takes both the argument expressions
 * and their evaluated values. Dynamic functions also take a list of functions to exclude and can
 * bind argument values to a single IGenesyFunction. Collectors gather results for an element type
 * between BeginCollect and EndCollect, and they expose a Priority and an Order.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using Talnovia.ServiceModel;
using Genesy.Core.Expression;
using Genesy.Nodes;
using ParserNet;

namespace Genesy.Core;

/// <summary>
/// DiscardOutput is bit 1, and None is the zero default.
/// </summary>
[Flags] public enum GenesyFunctionExecuteFlags
{
    None = 0,
    DiscardOutput = 1
}

public interface IGenesyGlobalCatalog : IService
{
    void RegisterFunction(string name, object instance, MethodInfo method);
    void RegisterInlineFunction(string name, object instance, MethodInfo method);
    void RegisterNodeResolver(INodeResolver resolver);
    IEnumerable<GenesyBuiltInFunction> EnumFunctions();
    IEnumerable<GenesyBuiltInFunction> EnumInlineFunctions();
    GenesyBuiltInFunction GetFunction(string name);
    GenesyBuiltInFunction GetInlineFunction(string name);

    IEnumerable<INodeResolver> EnumNodeResolvers();
}

public interface IGenesyDynamicFunction : IGenesyFunction
{
    object Execute(GenesyExpression[] arguments, object[] argumentsValue, IEnumerable<IGenesyFunction> exceptList, GenesyFunctionExecuteFlags flags);

    IGenesyFunction Bind(object[] argumentsValue, IEnumerable<IGenesyFunction> exceptList);

    IEnumerable<IGenesyFunction> Functions();
}

public interface IGenesyFunction
{
    string Name { get; }
    object Execute(GenesyExpression[] arguments, object[] argumentsValue, GenesyFunctionExecuteFlags flags);
}

public interface IGenesyCollector
{
    GenesyCollectResult Collect(GenesyReference elementType, object[] arguments, GenesyCollectFlags flags);

    void BeginCollect();
    void EndCollect();

    int Priority { get; }
    int Order { get; }
}

public interface IGenesyElementExtension
{
    TextPositionInfo GetExtension();
}
