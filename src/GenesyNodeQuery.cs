/*
 * Evaluates navigation paths and type-check patterns over the node tree. Navigate walks a path
 * item by item; each step turns the current result into the next through global lookup, child
 * search, parents, variables or base calls, followed by optional instance creation and filtering.
 * Match walks a pattern backward from a node up through its parents and returns a similarity
 * score, or -1 when there is no match. Both read and change the shared GenesyContext.Current: they
 * open blocks and scopes around filter evaluation, and they keep a navigate depth counter that
 * bounds recursion. ChildNodeOrFunction and Invoke turn names and arguments into function calls or
 * new instances.
 */
using System.Runtime.CompilerServices;
using Talnovia.ServiceModel;
using Genesy.Core.Expression;
using Genesy.Nodes;

namespace Genesy.Core;

public static class GenesyNodeQuery
{
    /// <summary>
    /// Wraps the current context's value for the named parameter as a result.
    /// </summary>
    public static INodeResult ValueOf(string name)
    {
        return new NodeMixedResult(GenesyContext.Current.GetParameterValue(name));
    }

    /// <summary>
    /// A global function of that name wins and is executed with the arguments; only when none
    /// resolves is the name looked up as a single node.
    /// </summary>
    public static INodeResult ReferenceOrFunction(string name, GenesyExpression[] arguments)
    {
        var function = GenesyCore.ResolveFunction(name);

        if (function != null)
        {
            return new NodeMixedResult(GenesyCore.Execute(function, arguments));
        }
        else
        {
            return GenesyCore.ResolveSingleNode(name, arguments).ToResult();
        }
    }

    /// <summary>
    /// Collects the tags of every node, listing each tag once.
    /// </summary>
    public static IEnumerable<INode> Tags(this IEnumerable<INode> source)
    {
        return source.SelectMany(a => a.Tags()).Distinct();
    }

    /// <summary>
    /// True when the node holds a tag of that name; a node that takes no tags holds none.
    /// </summary>
    private static bool HasTag(this INode node, string tagName)
    {
        return node is IGenesyTaggable taggable && taggable.Tags().Any(a => a.Name == tagName);
    }
    
    /// <summary>
    /// Resolves a name against a result in three tiers. A catalog inline function is applied once
    /// to the whole source; failing that, each node is asked for a function it resolves; failing
    /// that, the node's child of that name is used, instantiated when arguments are given.
    /// </summary>
    public static INodeResult ChildNodeOrFunction(this INodeResult source, string name, GenesyExpression[] arguments)
    {
        var builtin = Services.GlobalCatalog.GetInlineFunction(name);
        
        if (builtin != null)
        {
            var count = arguments==null ? 0:arguments.Length;
            
            // Slot 0 carries the source's value with a null expression. The given expressions
            // shift one slot right, and their value slots are left null here; e.g. two arguments
            // give expressions [null, a, b] and values [source value, null, null].
            var argumentsWithSelf = new GenesyExpression[count + 1];
            var argumentsValueWithSelf = new object[count + 1];
            
            argumentsWithSelf[0] = null;
            argumentsValueWithSelf[0] = ((IValueProvider)source).Value(null);
            
            if (arguments != null)
            {
                for (var a = 0; a < arguments.Length; a++)
                {
                    argumentsWithSelf[a + 1] = arguments[a];
                }
            }
            
            return new NodeMixedResult(GenesyCore.Execute(builtin, argumentsWithSelf, argumentsValueWithSelf));
        }
        
        var result = new NodeMixedResult();
        // Argument values are computed lazily, at most once, and then shared by every node that
        // needs them; when no node needs them they are never evaluated.
        object[]? argumentsValue = null;
        foreach (var item in source.Nodes())
        {
            IGenesyFunction? function = null;

            if (item is IGenesyFunctionResolver resolver)
            {
                function = resolver.ResolveFunction(name, item);
            }

            if (function != null)
            {
                if (argumentsValue == null)
                {
                    argumentsValue = GenesyCore.LoadArguments(arguments);
                }
                
                result.Append(GenesyCore.Execute(function, arguments, argumentsValue));
            }
            else
            {
                // A node that resolves no function falls back to a child lookup; a missing child
                // adds nothing to the result.
                var node = item.Child(name);

                if (node != null)
                {
                    // A null argument array means plain access and returns the child itself, while
                    // an empty array still asks for a new instance.
                    if (arguments != null)
                    {
                        if (argumentsValue == null)
                        {
                            argumentsValue = GenesyCore.LoadArguments(arguments);
                        }

                        result.Append(node.CreateInstance(argumentsValue));
                    }
                    else
                    {
                        result.Append(node);
                    }
                }
            }
        }
        
        return result;
    }

    /// <summary>
    /// Literal, math and reference expressions select a node by position; any other expression is a
    /// predicate tested against each node.
    /// </summary>
    public static IEnumerable<T> Where<T>(this IEnumerable<T> source, GenesyExpression expression) where T : INode
    {
        var result = new List<T>();

        if (expression is GenesyMathExpression or GenesyReferenceExpression or GenesyLiteralExpression)
        {
            var index = expression.Evaluate<int>();
            // ElementAt throws ArgumentOutOfRangeException when the index is past the end.
            result.Add(source.ElementAt(index));
        }
        else
        {
            var index = 0;
            foreach (var node in source)
            {
                // Each node is evaluated inside its own filtering block, so the expression sees
                // that node as context and LoopItemIndex as its position.
                using (GenesyContext.Current.BeginBlock(node, GenesyContextBlockFlags.Filtering))
                {
                    GenesyContext.Current.LoopItemIndex = index;

                    if (expression.Evaluate<bool>())
                    {
                        result.Add(node);
                    }
                }

                // The index counts every visited node, not only matches, so it always equals the
                // position in the source.
                index++;
            }
        }

        return result;
    }

    /// <summary>
    /// A result made only of nodes is instantiated in one call; a mixed result is handled item by
    /// item through the object overload.
    /// </summary>
    public static INodeResult Invoke(this INodeResult source, GenesyExpression[] arguments, object?[] argumentsValue)
    {
        if (source.HasOnlyNodes)
        {
            return NodeQuery.CreateInstance(source.Nodes(), argumentsValue).ToResult();
        }

        var result = new NodeMixedResult();
        foreach (var item in source)
        {
            result.Append(Invoke(item, arguments, argumentsValue));
        }

        return result;
    }

    public static object? Invoke(object? item, GenesyExpression[] arguments, object?[] argumentsValue)
    {
        // After unwrapping, the item is tried as a function, a node, an executable and then an
        // inline function element, in that order. Anything else is returned unchanged, so invoking
        // a plain value yields that value.
        item = GenesyCore.ExtractValue(item);

        if (item is IGenesyFunction function)
        {
            return GenesyCore.Execute(function, arguments, argumentsValue);
        }

        if (item is INode node)
        {
            return node.CreateInstance(argumentsValue);
        }

        if (item is IExecutable executable)
        {
            return executable.Execute(argumentsValue);
        }

        if (item is GenesyInlineElement inlineElement)
        {
            if (inlineElement.Element is GenesyFunction)
            {
                // The inline element is bound as a function to its captured environment and
                // context node; a context node that is not a GenesyElementNode becomes null here.
                var elementFunction = new GenesyElementNodeFunction
                {
                    Environment = inlineElement.Environment,
                    Element = (GenesyFunction)inlineElement.Element,
                    SourceComponent = null,
                    SourceNode = inlineElement.ContextNode as GenesyElementNode,
                };
                
                return GenesyCore.Execute(elementFunction, arguments, argumentsValue);
            }
        }

        return item;
    }

    public static bool IsMatch(this INode sourceNode, GenesyReference targetType)
    {
        return sourceNode.Match(targetType) != -1;
    }
    
    public static bool IsMatch(this INode source, GenesyNavigationItem[] checkPath, CheckNodeFlags flags)
    {
        return source.Match(checkPath, flags) != -1;
    }
    
    public static int Match(this INode source, GenesyReference targetType)
    {
        return targetType.TypeCheck(source);
    }

    /// <summary>
    /// Scores how well a node and its ancestors fit a pattern, or returns -1. The path is read from
    /// its last item backward while climbing parents: the last item tests the node, the one before
    /// it tests the parent, and so on, so a path longer than the ancestor chain fails.
    /// </summary>
    public static int Match(this INode source, GenesyNavigationItem[] checkPath, CheckNodeFlags flags)
    {
        var node = source;
        var result = 0;

        for (var pathDeepLevel = checkPath.Length - 1; pathDeepLevel >= 0; pathDeepLevel--)
        {
            if (node == null)
            {
                return -1;
            }

            var item = checkPath[pathDeepLevel];

            // Unless IgnoreArguments is set, an argument list on a path item is reported as an
            // error through ExecutionControl.
            if ((flags & CheckNodeFlags.IgnoreArguments) == 0 && item.IsCreateInstance)
            {
                GenesyContext.Current.ExecutionControl.Exception(new GenesyRuntimeException("Arguments are not supported in type check expression."));
            }

            switch (item.ItemType)
            {
                case GenesyNavigationItemType.Base:
                    GenesyContext.Current.ExecutionControl.Exception(new GenesyRuntimeException("Base reference is not supported in type check expression."));
                    break;
                case GenesyNavigationItemType.Specific:
                    if (item.ItemMode != GenesyNavigationItemMode.Normal)
                    {
                        GenesyContext.Current.ExecutionControl.Exception(new GenesyRuntimeException("Value reference or loop is not supported in type check expression."));
                    }

                    var check = false;
                    // Groups are alternatives, and the first group whose elements all pass ends
                    // the search; within a group every element must pass. A path item with no
                    // groups never matches.
                    foreach (var group in item.Groups)
                    {
                        check = true;

                        foreach (var element in group.Elements)
                        {
                            var elementIdentifier = element.Identifier.Evaluate();
                            switch (element.ElementType)
                            {
                                case GenesySpecificElementType.Name:

                                    if (element.NotMode)
                                    {
                                        if (node.Name == elementIdentifier)
                                        {
                                            check = false;
                                        }
                                    }
                                    else if (node.Name != elementIdentifier)
                                    {
                                        check = false;
                                    }
                                    else
                                    {
                                        // A name match at depth d adds L^d*(L-1), where L is
                                        // SIMILARITY_LEVELS. Items later in the path, closer to
                                        // the tested node, therefore weigh more; e.g. with L=4 a
                                        // match at depth 1 adds 4*3=12.
                                        result += (int)Math.Pow(GenesyCore.SIMILARITY_LEVELS, pathDeepLevel) * (GenesyCore.SIMILARITY_LEVELS - 1);
                                    }

                                    break;
                                case GenesySpecificElementType.TypeName:

                                    // Among the node's types with that name, the one with the
                                    // lowest Level is used.
                                    var nodeType = node.Types().Where(a => a.Name == elementIdentifier).OrderBy(a => a.Level).FirstOrDefault();

                                    if (element.NotMode)
                                    {
                                        if (nodeType != null)
                                        {
                                            check = false;
                                        }
                                    }
                                    else if (nodeType == null)
                                    {
                                        check = false;
                                    }
                                    else
                                    {
                                        // A type match scores L^d*(L-1-min(L-1, level)), so lower
                                        // levels score higher and any level of L-1 or above adds
                                        // nothing; e.g. with L=4 a level-1 type at depth 2 adds
                                        // 16*2=32.
                                        result += (int)Math.Pow(GenesyCore.SIMILARITY_LEVELS, pathDeepLevel) * (GenesyCore.SIMILARITY_LEVELS - Math.Min(GenesyCore.SIMILARITY_LEVELS - 1, nodeType.Level) - 1);
                                    }

                                    break;
                                case GenesySpecificElementType.Tag:

                                    // Tags only pass or fail the check and never add to the score;
                                    // NotMode inverts the test.
                                    if (node.HasTag(elementIdentifier) == element.NotMode)
                                    {
                                        check = false;
                                    }

                                    break;
                            }

                            if (!check)
                            {
                                break;
                            }
                        }

                        if (check)
                        {
                            break;
                        }
                    }

                    if (!check)
                    {
                        return -1;
                    }

                    break;
                case GenesyNavigationItemType.Parent:
                case GenesyNavigationItemType.Variable:
                    GenesyContext.Current.ExecutionControl.Exception(new GenesyRuntimeException("Variable reference or parent access are not supported in type check expression."));
                    break;
                case GenesyNavigationItemType.Any:
                    break;
                default:
                    throw new NotSupportedException();
            }

            // The filter runs in a new scope with the node as this. A pass adds L^n*(L-1), n being
            // the path length, which outweighs a full match at any single path level.
            if (item.Filter != null)
            {
                using (GenesyContext.Current.BeginBlock(GenesyContextBlockFlags.NewScope))
                {
                    GenesyContext.Current.ThisValue = node;
                    if (!item.Filter.Evaluate<bool>())
                    {
                        return -1;
                    }
                }

                result += (int)Math.Pow(GenesyCore.SIMILARITY_LEVELS, checkPath.Length) * (GenesyCore.SIMILARITY_LEVELS - 1);
            }

            // Moves to the parent, which the previous path item will test.
            node = node.Parent;
        }

        return result;
    }
    
    public static INodeResult Navigate(this INode source, GenesyNavigationItem[] path, GenesyContainer? block = null, GenesyNavigationFlags flags = GenesyNavigationFlags.None, NodeParentDisposition parentDisposition = default)
    {
        return source.ToResult().Navigate(path, block, flags, parentDisposition);
    }
    
    /// <summary>
    /// Follows a path step by step, then optionally instantiates the reached element nodes with a
    /// block.
    /// </summary>
    public static INodeResult Navigate(this INodeResult source, GenesyNavigationItem[] path, GenesyContainer? block = null, GenesyNavigationFlags flags = GenesyNavigationFlags.None, NodeParentDisposition parentDisposition = default)
    {
        // Counts nested navigations in the shared stats. The old value is compared before
        // incrementing and the counter is always decremented in finally, so recursion through
        // expressions is bounded by MaxNavigateStackSize.
        if (GenesyContext.Current.Stats.NavigateStackSize++ > GenesyCore.Options.MaxNavigateStackSize)
        {
            GenesyContext.Current.ExecutionControl.Exception(new StackOverflowException("Navigate reach the maximum subsequantial call limit."));
        }

        try
        {
            var result = source;

            for (var depthLevel = 0; depthLevel < path.Length; depthLevel++)
            {
                var localFlags = flags;

                // Global lookups are allowed only on the first step; later steps resolve relative
                // to the previous result.
                if (depthLevel > 0)
                {
                    localFlags |= GenesyNavigationFlags.NoGlobal;
                }

                result = result.Navigate(path[depthLevel], localFlags);
                // A null step result ends the walk early, and null is returned when no block is
                // given.
                if (result == null)
                {
                    break;
                }
            }

            if (block != null)
            {
                var nodes = result.Nodes();
                if (!nodes.Any())
                {
                    GenesyContext.Current.ExecutionControl.Exception(new GenesyRuntimeException("Expression does not return a node or node set, block ovverride cannot be applied."));
                }

                // One context snapshot is taken and shared by every instance created below; nodes
                // that are not GenesyElementNode are dropped.
                var env = GenesyContext.Current.CreateSnapshot(null, null, GenesyContextSnapeshotFlags.None);

                return nodes.OfType<GenesyElementNode>().Select(a =>
                    GenesyCore.CreateInstance<GenesyElementNode>(a, block, env, parentDisposition)).ToResult();
            }

            return result;
        }
        finally
        {
            GenesyContext.Current.Stats.NavigateStackSize--;
        }
    }
    
    public static INodeResult Navigate(this INode source, GenesyNavigationItem item, GenesyNavigationFlags flags)
    {
        return source.ToResult().Navigate(item, flags);
    }
    
    /// <summary>
    /// Applies one path item: an optional loop first, then the lookup for the item type, then
    /// instance creation, and finally the item's filter.
    /// </summary>
    public static INodeResult Navigate(this INodeResult source, GenesyNavigationItem item, GenesyNavigationFlags flags)
    {
        var checkForInstance = true;
        INodeResult? result = null;

        var arguments = item.ExtractArguments();

        // Loop mode applies the same item repeatedly, collecting each level's nodes, starting with
        // the source itself, under a hard-parent Loop node until a step yields nothing. For
        // example, a parent item in loop mode gathers the node, its parent, its grandparent and
        // further ancestors until none is left.
        if (item.ItemMode == GenesyNavigationItemMode.Loop && (flags & GenesyNavigationFlags.NoLoop) == 0)
        {
            var loopElement = new GenericNode("Loop", NodeParentDisposition.HardParent);

            var part = source;
            while (!part.IsEmpty)
            {
                loopElement.AppendChild(part.Nodes());
                // NoLoop keeps the inner call from looping again, and NoGlobal stops it from
                // resolving names globally.
                part = part.Navigate(item, GenesyNavigationFlags.NoGlobal | GenesyNavigationFlags.NoLoop);
            }

            return loopElement.ToResult();
        }

        switch (item.ItemType)
        {
            case GenesyNavigationItemType.This:
                result = source;
                break;
            case GenesyNavigationItemType.Base:
                // Arguments are loaded before resolving, since the base function is chosen by
                // their values; without such a function the result stays null. The call consumes
                // the arguments, so no instance is created afterwards.
                var values = GenesyCore.LoadArguments(arguments);

                var baseFunction = GenesyCore.ResolveBaseFunction(values);

                if (baseFunction != null)
                {
                    result = new NodeMixedResult(GenesyCore.Execute(baseFunction, arguments, values));
                }

                checkForInstance = false;
                break;
            case GenesyNavigationItemType.Any:
                result = source.Nodes().ChildNodes().ToResult();
                break;
            case GenesyNavigationItemType.Parent:
                result = source.Nodes().Parent().ToResult();
                break;
            case GenesyNavigationItemType.Variable:
                result = GenesyNodeQuery.ValueOf(item.Identifier);
                break;
            case GenesyNavigationItemType.Specific:
                INodeResult? multipleResult = null;

                foreach (var group in item.Groups)
                {
                    INodeResult? groupResult = null;

                    // Single-element groups that are not negated first try global names, global
                    // types or child functions; anything left unresolved falls back to a child search.
                    if (group.Elements.Length == 1 && !group.Elements[0].NotMode)
                    {
                        var name = group.Elements[0].Identifier.Evaluate();

                        if (group.Elements[0].ElementType == GenesySpecificElementType.Name)
                        {
                            // On a step that allows global lookup, the name resolves as a global
                            // function or node. On later steps in plain value mode it resolves as
                            // a child or function of the source. Both paths consume the arguments,
                            // so no separate instance creation follows.
                            if ((flags & GenesyNavigationFlags.NoGlobal) == 0)
                            {
                                groupResult = GenesyNodeQuery.ReferenceOrFunction(name, arguments);
                                checkForInstance = false;
                            }
                            else if (item.ValueMode == GenesyNavigationValueMode.None)
                            {
                                groupResult = source.ChildNodeOrFunction(name, arguments);
                                checkForInstance = false;
                            }
                        }
                        else if (group.Elements[0].ElementType == GenesySpecificElementType.TypeName)
                        {
                            // A type name on a global step selects the root node's children of
                            // that type; on later steps it falls through to the child search.
                            if ((flags & GenesyNavigationFlags.NoGlobal) == 0)
                            {
                                groupResult = GenesyContext.Current.RootNode().ChildNodes(null, [name]).ToResult();
                            }
                        }
                    }

                    // Implicit search by name in this node children
                    if (groupResult == null)
                    {
                        // Precomputed access data selects children by name and types in one call.
                        // Otherwise each element narrows the children in turn, so all elements
                        // must hold.
                        if (group.AccessData != null)
                        {
                            groupResult = source.Nodes().ChildNodes(group.AccessData.Name, group.AccessData.Types).ToResult();
                        }
                        else
                        {
                            var children = source.Nodes().ChildNodes();

                            foreach (var element in group.Elements)
                            {
                                var elementIdentifier = element.Identifier.Evaluate();
                                switch (element.ElementType)
                                {
                                    case GenesySpecificElementType.Name:

                                        if (element.NotMode)
                                        {
                                            children = children.Where(a => a.Name != elementIdentifier);
                                        }
                                        else
                                        {
                                            children = children.Where(a => a.Name == elementIdentifier);
                                        }

                                        break;
                                    case GenesySpecificElementType.TypeName:

                                        if (element.NotMode)
                                        {
                                            children = children.NotOfType(elementIdentifier);
                                        }
                                        else
                                        {
                                            children = children.OfType(elementIdentifier);
                                        }

                                        break;
                                    case GenesySpecificElementType.Tag:

                                        children = children.Where(a => a.HasTag(elementIdentifier) != element.NotMode);

                                        break;
                                }
                            }

                            groupResult = children.ToResult();
                        }
                    }

                    // A single group passes its result straight through; several groups are
                    // appended into one mixed result in group order.
                    if (item.Groups.Length == 1)
                    {
                        multipleResult = groupResult;
                    }
                    else
                    {
                        multipleResult ??= new NodeMixedResult();

                        ((NodeMixedResult)multipleResult).Append(groupResult);
                    }
                }

                result = multipleResult;
                // Value mode replaces the matched nodes with their values.
                if (item.ValueMode != GenesyNavigationValueMode.None)
                {
                    result = result!.Nodes().Value();
                }

                break;
            default:
                throw new NotSupportedException();
        }

        // Instances are created only for items that have arguments, and only when the lookup did
        // not already use them.
        if (checkForInstance && item.IsCreateInstance)
        {
            var values = GenesyCore.LoadArguments(arguments);
            result = result.Invoke(arguments, values);
        }
        
        // The filter runs last, after instance creation, and keeps only nodes.
        if (item.Filter != null)
        {
            result = result.Nodes().Where(item.Filter).ToResult();
        }

        return result;
    }
    
    /// <summary>
    /// Returns the first child with that name, with its value converted to valueType when one is
    /// given, or null when there is no such child.
    /// </summary>
    public static object? ChildValue(this INode source, string childName, Type? valueType = null)
    {
        var child = source.ChildNodes(childName).FirstOrDefault();
        if (child == null)
        {
            return null;
        }

        return GenesyCore.ExtractValue(child.Value, valueType);
    }

    public static T? ChildValue<T>(this INode source, string childName)
    {
        var value = source.ChildValue(childName, typeof(T));
        if (value == null)
        {
            return default;
        }

        // A non-null value that is not a T throws InvalidCastException here.
        return (T)value;
    }
}
