using System;
using System.Collections.Generic;
using System.Extension;
using System.Globalization;
using System.IO;
using System.Linq;
using Genesy.Core;
using Genesy.Core.Expression;
using Genesy.Nodes;

namespace Genesy.Core;

/// <summary>
/// Helper methods over Genesy nodes.
/// </summary>
public static class GenesyCore
{
	private static readonly object[] EMPTY_ARGUMENTS = new object[0];

	/// <summary>
	/// Runtime option singleton.
	/// </summary>
	public static readonly GenesyRuntimeOptions Options = new GenesyRuntimeOptions();

	/// <summary>
	/// Cache of component sets per entity.
	/// </summary>
	private static Dictionary<Guid, GenesyEngineComponents> _components;

	/// <summary>
	/// Número de níveis de similaridade permitidos na resolução.
	/// </summary>
	public const int SIMILARITY_LEVELS = 50;

	/// <summary>
	/// Return valid component set for given entity. Create a new one.
	/// </summary>
	/// <param name="usage">Token for the entity.</param>
	/// <returns>Component set.</returns>
	private static GenesyEngineComponents GetComponents(Guid usage)
	{
		// The shown code only adds entries, so each usage keeps its components for the life of the
		// process.
		if (_components == null)
			_components = new Dictionary<Guid, GenesyEngineComponents>();

		GenesyEngineComponents result;

		if (!_components.TryGetValue(usage, out result))
		{
			result = new GenesyEngineComponents();

			_components[usage] = result;
		}

		return result;
	}

	/// <summary>
	/// Initialize the core of genesy. It loads all required services and builds the global repository.
	/// </summary>
	public static void Initialize()
	{
		// Constant nodes created elsewhere through ConstantNode.Create become Genesy constants
		// after this.
		ConstantNode.Create = obj => new GenesyConstantNode(obj);

		Talnovia.ServiceModel.Context.Implement<IGenesyGlobalCatalog>(new GenesyGlobalCatalog());
		Talnovia.ServiceModel.Context.Implement<IGenesyUniqueIdentifier>(new GenesyUniqueIdentifier());
		Talnovia.ServiceModel.Context.Implement<IShell>(new WindowShell());

		// The parser registered under "Genesy" is the one GetParser requires.
		Talnovia.ServiceModel.Context.ForService<ILanguageParser>()
			.Register(new LanguageParserCache<GenesyParser>(), "Genesy")
			.Register(new TextLinesParser());

		Talnovia.ServiceModel.Context.ForService<IGenesyInputProvider>()
			.Register(new StringInputProvider())
			.Register(new FileInputProvider());

		Talnovia.ServiceModel.Context.ForService<IGenesyOutputProvider>()
			.Register(new FileOutputProvider())
			.Register(new DebugOutputProvider())
			.Register(new ConsoleOutputProvider())
			.Register(new MemoryOutputProvider());

		IGenesyGlobalCatalogExtender.RegisterType(Services.GlobalCatalog, typeof(GenesyFileSystemFunctions));
		IGenesyGlobalCatalogExtender.RegisterType(Services.GlobalCatalog, typeof(GenesyCollectionFunctions));
		IGenesyGlobalCatalogExtender.RegisterType(Services.GlobalCatalog, typeof(GenesyDiagnosticFunctions));
		IGenesyGlobalCatalogExtender.RegisterType(Services.GlobalCatalog, typeof(GenesyCoreFunctions));
		IGenesyGlobalCatalogExtender.RegisterType(Services.GlobalCatalog, typeof(GenesyStringFunctions));
		IGenesyGlobalCatalogExtender.RegisterType(Services.GlobalCatalog, typeof(GenesyStackFunctions));
		IGenesyGlobalCatalogExtender.RegisterType(Services.GlobalCatalog, typeof(GenesySystemFunctions));
		IGenesyGlobalCatalogExtender.RegisterType(Services.GlobalCatalog, typeof(GenesyMathFunctions));
	}

	/// <summary>
	/// Extract single node.
	/// </summary>
	/// <param name="obj">Source.</param>
	/// <returns>Node.</returns>
	public static INode ExtractSingleNode(this object obj)
	{
		return ExtractSingleNode(obj, GenesyContext.Current.ContextNode);
	}

	/// <summary>
	/// Extract single node.
	/// </summary>
	/// <param name="obj">Source.</param>
	/// <param name="contextNode">Context node.</param>
	/// <returns>Node.</returns>
	public static INode ExtractSingleNode(this object obj, INode contextNode)
	{
		// Check direct node.
		if (obj is INode)
			return (INode)obj;

		// Check node result.
		if (obj is INodeResult)
			return ((INodeResult)obj).SingleNode();

		// Check collection.
		if (obj is System.Collections.IEnumerable && !(obj is string))
		{
			// Exactly one item is unwrapped. An empty collection or one with several items falls
			// through to the null return.
			if (((System.Collections.IEnumerable)obj).CountMaxTwo() == 1)
			{
				var item = ((System.Collections.IEnumerable)obj).FirstObject();
				var node = item as INode;

				// Recursion unwraps nested single-item collections and wraps a non-node value as a
				// constant under contextNode.
				if (node == null)
					return ExtractSingleNode(item, contextNode);

				return node;
			}
		}
		// Create constant.
		else if (obj != null)
			return new GenesyConstantNode(obj) { Parent = contextNode };

		// Null input, and collections with zero or several items, give null. A string is never
		// treated as a collection, so it becomes a constant.
		return null;
	}

	/// <summary>
	/// extract nodes.
	/// </summary>
	/// <param name="obj">Source.</param>
	/// <returns>Nodes.</returns>
	public static IEnumerable<INode> ExtractNodes(this object obj)
	{
		return ExtractNodes(obj, GenesyContext.Current.ContextNode);
	}

	/// <summary>
	/// Extract nodes.
	/// </summary>
	/// <param name="obj">Source.</param>
	/// <param name="contextNode">Context node.</param>
	/// <returns>Nodes.</returns>
	[System.Diagnostics.DebuggerStepThrough]
	public static IEnumerable<INode> ExtractNodes(this object obj, INode contextNode)
	{
		if (obj == null)
			return Enumerable.Empty<INode>();

		// Check collection.
		var nodes = obj as IEnumerable<INode>;

		// A node sequence is returned as it is, without the null filtering that the other paths
		// apply.
		if (nodes != null)
			return nodes;

		// Convert node result.
		var result = obj as INodeResult;

		if (result != null)
			return result.Nodes();

		// Convert single node.
		var node = obj as INode;

		if (node != null)
			nodes = SingleEnumerable.Create<INode>(node);
		else
		{
			// Convert unknown.
			nodes = Enumerable.Empty<INode>();

			if (obj is System.Collections.IEnumerable && !(obj is string))
			{
				// Nested collections are flattened recursively. A non-node item becomes a constant
				// parented to contextNode.
				foreach (var item in (System.Collections.IEnumerable)obj)
					nodes = nodes.Concat(item.ExtractNodes(contextNode));
			}
			else if (obj != null)
				nodes = SingleEnumerable.Create<INode>(new GenesyConstantNode(obj) { Parent = contextNode });
		}

		// Clean from nulls.
		return nodes.Where(a => a != null);
	}

	/// <summary>
	/// Extract text from any container.
	/// </summary>
	/// <param name="obj">Source.</param>
	/// <param name="flags">Flags.</param>
	/// <returns>Extracted text.</returns>
	public static string ExtractText(this object obj, ExtractTextFlags flags = ExtractTextFlags.KeepTab | ExtractTextFlags.KeepNewLine)
	{
		// Check quick string.
		if (obj is string)
			return (string)obj;

		// Check stream.
		var writer = new StringWriter();
		var output = new IndentTextWriter(writer);

		obj.ExtractText(output, flags);

		return writer.ToString();
	}

	/// <summary>
	/// Extract text into a text output.
	/// </summary>
	/// <param name="obj">Source object.</param>
	/// <param name="result">Text output.</param>
	/// <param name="flags">Extraction flags.</param>
	public static void ExtractText(this object obj, IndentTextWriter result, ExtractTextFlags flags)
	{
		// Check string.
		if (obj is string)
		{
			// Strings are checked before collections so they are written whole rather than char by
			// char.
			result.Write((string)obj);
			return;
		}

		// Check out command.
		if (obj is TextOutCommand)
		{
			var cmd = (TextOutCommand)obj;

			if ((cmd.CommandType & TextOutCommandType.Newline) != 0)
			{
				// Without KeepNewLine a newline becomes a single space, so words on either side
				// stay apart.
				if ((flags & ExtractTextFlags.KeepNewLine) != 0)
					result.WriteLine();
				else
					result.Write(" ");
			}

			if ((flags & ExtractTextFlags.KeepTab) != 0)
			{
				// The indent level is adjusted relative to its current value and stays in effect
				// for later writes on this writer. Without KeepTab it is ignored.
				result.IndentLevel += cmd.IndentLevel;
			}

			return;
		}

		// Check collection.
		var enumerable = obj as System.Collections.IEnumerable;

		// Collections are checked before dynamic values, expressions and value providers. An
		// object that is also enumerable is iterated instead of evaluated.
		if (enumerable != null)
		{
			foreach (var item in enumerable)
				item.ExtractText(result, flags);

			return;
		}

		// Check dynamic value.
		var dynamicValue = obj as GenesyDynamicValue;

		if (dynamicValue != null)
		{
			// The calculated result goes through extraction again, so a collection or another
			// expression is flattened too.
			dynamicValue.Calculate(null, typeof(string)).ExtractText(result, flags);
			return;
		}

		// Check expression.
		var expression = obj as Expression.GenesyExpression;

		if (expression != null)
		{
			expression.Evaluate(typeof(string)).ExtractText(result, flags);
			return;
		}

		// Check from value provider.
		var valueProvider = obj as IValueProvider;

		if (valueProvider != null)
		{
			valueProvider.Value(typeof(string)).ExtractText(result, flags);
			return;
		}

		// Convert to string.
		if (obj != null)
			result.Write(string.Format(CultureInfo.InvariantCulture, "{0}", obj));
	}

	/// <summary>
	/// Extract value from any object.
	/// </summary>
	/// <param name="obj">Source object.</param>
	/// <returns>Extracted value.</returns>
	public static object ExtractValue(this object obj)
	{
		return obj.ExtractValue(null, GenesyContext.Current.ContextNode);
	}

	/// <summary>
	/// Extract value from any object.
	/// </summary>
	/// <param name="obj">Source object.</param>
	/// <param name="requiredType">Required return type.</param>
	/// <returns>Extracted value.</returns>
	public static object ExtractValue(this object obj, Type requiredType)
	{
		return obj.ExtractValue(requiredType, GenesyContext.Current.ContextNode);
	}

	/// <summary>
	/// Extract value from any object.
	/// </summary>
	/// <param name="obj">Source object.</param>
	/// <param name="requiredType">Required return type.</param>
	/// <param name="contextNode">Context node.</param>
	/// <returns>Extracted value.</returns>
	public static object ExtractValue(this object obj, Type requiredType, INode contextNode)
	{
		// Check empty.
		if (obj == null)
			return null;

		// Check passthrough.
		if (requiredType == typeof(IEnumerable<INode>))
			return obj.ExtractNodes();

		// These passthroughs use the parameterless overloads, so constants they create are
		// parented to the current context node, not to contextNode.
		if (requiredType == typeof(INode))
			return obj.ExtractSingleNode();

		if (requiredType == typeof(string))
			return obj.ExtractText();

		// Check collection.
		var collection = obj as System.Collections.IEnumerable;

		// A stack (stack.create) of one item stays a stack.
		if (collection != null && !(obj is string) && !(obj is System.Collections.ArrayList) && collection.CountMaxTwo() == 1)
			return collection.FirstObject().ExtractValue(requiredType, contextNode);

		// Check dynamic value.
		var dynamicValue = obj as GenesyDynamicValue;

		if (dynamicValue != null)
			return dynamicValue.Calculate(contextNode, requiredType);

		// Check expression.
		var expression = obj as Expression.GenesyExpression;

		if (expression != null)
			return expression.Evaluate(requiredType);

		// Check value provider.
		var valueProvider = obj as IValueProvider;

		// The provider's value is extracted again, so nested providers and collections are
		// unwound.
		if (valueProvider != null)
			return valueProvider.Value(requiredType).ExtractValue(requiredType, contextNode);

		// Check simple conversion.
		if (requiredType != null &&
			obj is IConvertible &&
			requiredType.IsSimple())
		{
			// Convert.ChangeType uses the current culture, unlike ExtractText, which formats with
			// the invariant culture. It throws for values that cannot be converted or do not fit,
			// for example 300 to byte.
			return Convert.ChangeType(obj, requiredType);
		}

		// Return original object.
		return obj;
	}

	/// <summary>
	/// Resolve a single node.
	/// </summary>
	/// <param name="name">Name of the node.</param>
	/// <param name="arguments">Invoke expression for the function.</param>
	/// <param name="flags">Resolution flags.</param>
	/// <returns>Node.</returns>
	public static INode ResolveSingleNode(string name, GenesyExpression[] arguments, GenesyResolveFlags flags = GenesyResolveFlags.None)
	{
		// Resolve node.
		var node = GenesyContext.Current.ActiveResolutionContext.ResolveSingleNode(name, GenesyContext.Current.ContextNode);

		// Chec arguments.
		if (node != null && arguments != null)
			node = node.CreateInstance(LoadArguments(arguments));

		// Check resolution.
		if (node == null && (flags & GenesyResolveFlags.Optional) == 0)
			GenesyContext.Current.ExecutionControl.Exception(new GenesyRuntimeException(string.Format("Cannot resolve element '{0}'.", name)));

		// With Optional set, or if the reported exception does not unwind, null is returned.
		return node;
	}

	/// <summary>
	/// Resolve a list of nodes.
	/// </summary>
	/// <param name="name">Name of the nodes.</param>
	/// <param name="arguments">Invoke expression for the functions.</param>
	/// <param name="flags">Resolution flags.</param>
	/// <returns>Nodes.</returns>
	public static IEnumerable<INode> ResolveNodes(string name, GenesyExpression[] arguments, GenesyResolveFlags flags = GenesyResolveFlags.None)
	{
		// Resolve node.
		var nodes = GenesyContext.Current.ActiveResolutionContext.ResolveNodes(name, GenesyContext.Current.ContextNode);

		// Chec arguments.
		if (nodes != null && arguments != null)
			nodes = nodes.CreateInstance(LoadArguments(arguments));

		// Check resolution.
		if ((flags & GenesyResolveFlags.Optional) == 0 && !nodes.Any())
			GenesyContext.Current.ExecutionControl.Exception(new GenesyRuntimeException(string.Format("Cannot resolve element '{0}'.", name)));

		return nodes;
	}

	/// <summary>
	/// Resolve a function.
	/// </summary>
	/// <param name="identifier">Identifier of the function.</param>
	/// <param name="flags">Resolution flags.</param>
	/// <returns>Function.</returns>
	public static IGenesyFunction ResolveFunction(string identifier, GenesyResolveFlags flags = GenesyResolveFlags.None)
	{
		// Built-in function.
		var builtIn = Services.GlobalCatalog.GetFunction(identifier);

		// Catalog built-ins take precedence over script functions with the same identifier.
		if (builtIn != null)
			return builtIn;

		// Resolve function.
		return GenesyContext.Current.ActiveResolutionContext.ResolveFunction(identifier, GenesyContext.Current.ContextNode);
	}

	/// <summary>
	/// Compare arguments.
	/// </summary>
	/// <param name="argsA">Array of arguments.</param>
	/// <param name="argsB">Array of arguments.</param>
	/// <returns>True if they are same.</returns>
	public static bool EqualsArguments(object[] argsA, object[] argsB)
	{
		// Check same
		if (argsA == argsB)
			return true;

		// Check null.
		if (argsA == null || argsB == null)
			return false;

		// Check length.
		if (argsA.Length != argsB.Length)
			return false;

		// Check elements.
		for (int loop = 0; loop < argsA.Length; loop++)
		{
			// Elements are compared with object.Equals, so two nulls are equal and nested arrays
			// compare by reference.
			if (!object.Equals(argsA[loop], argsB[loop]))
				return false;
		}

		return true;
	}

	/// <summary>
	/// Resolve base function.
	/// </summary>
	/// <param name="argumentsValue">Evaluated arguments.</param>
	/// <returns>Function.</returns>
	public static IGenesyFunction ResolveBaseFunction(object[] argumentsValue)
	{
		// Extract elements.
		GenesyElementNodeFunction contextFunction = null;

		// Only the innermost scope block decides whether a base reference is allowed.
		var functionInvoke = GenesyContext.Current.ActiveBlock.ScopeBlock.ContextObject as GenesyFunctionInvoke;

		if (functionInvoke != null)
			contextFunction = functionInvoke.Function as GenesyElementNodeFunction;
			
		if (contextFunction == null || !contextFunction.Element.IsDynamic)
		{
			GenesyContext.Current.ExecutionControl.Exception(new GenesyRuntimeException("Base reference are supported only inside dynamic functions."));
			return null;
		}

		// Collect sibling functions at invocation.
		var functions = new List<IGenesyFunction>();

		for (var block = GenesyContext.Current.ActiveBlock; block != null; block = block.Previous)
		{
			// The walk goes from scope block to scope block, because Previous is taken from the
			// scope block.
			block = block.ScopeBlock;

			GenesyElementNodeFunction nextContextFunction = null;

			var nextFunctionInvoke = block.ContextObject as GenesyFunctionInvoke;

			if (nextFunctionInvoke != null)
				nextContextFunction = nextFunctionInvoke.Function as GenesyElementNodeFunction;

			// Check function invoke wasn't a direct caller of the function.
			if (nextFunctionInvoke != functionInvoke &&
				(nextContextFunction == null || nextContextFunction.DynamicParent != contextFunction.DynamicParent))
			{
				// The walk stops at the first frame that is neither the current invocation nor a
				// call to a function with the same dynamic parent. Past this point,
				// nextFunctionInvoke is never null.
				break;
			}

			// The first function collected is always the current one.
			functions.Add(nextFunctionInvoke.Function);
		}

		// Bind lowered function into our context set.
		return contextFunction.DynamicParent.Bind(argumentsValue, functions);
	}

	/// <summary>
	/// Check if given value needs cast for given target type.
	/// </summary>
	/// <param name="value">Value.</param>
	/// <param name="targetType">Target type.</param>
	/// <param name="targetTypeNode">Target type node.</param>
	/// <returns>Needs cast.</returns>
	public static bool? NeedCast(object value, GenesyReference targetType, INode targetTypeNode = null)
	{
		// Check empty.
		if (targetType == null)
			return false;

		// Check an extractable source.
		string valueType = GetSystemType(value);

		// Only string, integer, real, boolean and OutCommand values get here. The result is false
		// when no cast is needed, and null when it cannot be decided, which LoadValue treats as
		// needing a cast.
		if (valueType != null)
		{
			// Check direct type.
			if (targetType.IsSimpleType && targetType.GetSimpleIdentifier() == valueType)
				return false;

			// Resolve target type.
			if (targetTypeNode == null)
				targetTypeNode = targetType.ResolveSingleNode();

			// Check string.
			if (targetTypeNode.IsStringNode())
				return false;
		}
		else
		{
			// Check a node.
			var sourceNode = value.ExtractSingleNode();

			if (sourceNode != null)
				return sourceNode.NeedCast(targetType);
		}

		return null;
	}

	/// <summary>
	/// Cast node to a specific type.
	/// </summary>
	/// <param name="node">Source node.</param>
	/// <param name="targetType">Target type.</param>
	/// <returns>Resulting nodes.</returns>
	public static GenesyOutputContainer Cast(this INode node, GenesyReference targetType)
	{
		// Encapsulate in a context.
		return node.Cast(node, targetType, null, null, Expression.GenesyCastMode.Transform, GenesyContext.Current.ContextNode, null);
	}

	/// <summary>
	/// Cast node to a specific type.
	/// </summary>
	/// <param name="node">Node to be transformed.</param>
	/// <param name="sourceNode">Source node from which transformation originated.</param>
	/// <param name="targetType">Target type.</param>
	/// <param name="targetTypeEnvironment">Target type environment.</param>
	/// <param name="targetTypeBlock">Optional target type block.</param>
	/// <param name="mode">Cast mode.</param>
	/// <param name="contextNode">Context node.</param>
	/// <param name="transformName">Optional transform name.</param>
	/// <returns>Resulting nodes.</returns>
	public static GenesyOutputContainer Cast(this INode node, INode sourceNode, GenesyReference targetType, GenesyEnvironment targetTypeEnvironment, GenesyContainer targetTypeBlock, Expression.GenesyCastMode mode, INode contextNode, string transformName)
	{
		// Check cast stack.
		if (GenesyContext.Current.Stats.CastStackSize++ > Options.MaxCastStackSize)
			GenesyContext.Current.ExecutionControl.Exception(new StackOverflowException("Cast reach the maximum subsequantial call limit."));

		// The finally undoes the increment made in the depth check above on every path out of this
		// try.
		try
		{
			// Cast.
			GenesyOutputContainer result;

			if (!TryCast(node, sourceNode, targetType, targetTypeEnvironment, targetTypeBlock, mode, contextNode, transformName, out result))
			{
				if ((mode & Expression.GenesyCastMode.Optional) != 0)
					return null;

				// If the reported exception does not unwind, the null result from TryCast is
				// returned.
				GenesyContext.Current.ExecutionControl.Exception(new GenesyInvalidCastException(node, targetType.ToString()));
			}

			return result;
		}
		finally
		{
			GenesyContext.Current.Stats.CastStackSize--;
		}
	}

	/// <summary>
	/// Try to cast node to a specific type.
	/// </summary>
	/// <param name="node">Node to be transformed.</param>
	/// <param name="targetType">Target type.</param>
	/// <param name="result">Resulting container.</param>
	/// <returns>Cast succeed.</returns>
	public static bool TryCast(this INode node, GenesyReference targetType, out GenesyOutputContainer result)
	{
		return node.TryCast(node, targetType, null, null, Expression.GenesyCastMode.Transform, GenesyContext.Current.ContextNode, null, out result);
	}

	/// <summary>
	/// Try to cast node to a specific type.
	/// </summary>
	/// <param name="node">Node to be transformed.</param>
	/// <param name="sourceNode">Source node from which transformation originated.</param>
	/// <param name="targetType">Target type.</param>
	/// <param name="targetTypeEnvironment">Target type environment.</param>
	/// <param name="targetTypeBlock">Optional target type block.</param>
	/// <param name="mode">Cast mode.</param>
	/// <param name="contextNode">Context node.</param>
	/// <param name="transformName">Optional transform name.</param>
	/// <param name="result">Resulting container.</param>
	/// <returns>Cast succeed.</returns>
	public static bool TryCast(this INode node, INode sourceNode, GenesyReference targetType, GenesyEnvironment targetTypeEnvironment, GenesyContainer targetTypeBlock, Expression.GenesyCastMode mode, INode contextNode, string transformName, out GenesyOutputContainer result)
	{
		// Check if already of that type and a named transform is not required
		if (node.Match(targetType) != -1 && string.IsNullOrEmpty(transformName))
		{
			// Return the node as is.
			result = new GenesyOutputContainer(node);

			// When the node already matches and no name is requested, the node is returned itself,
			// and neither child lookup nor transforms run.
			return true;
		}

		// Check for child elements.
		if ((mode & Expression.GenesyCastMode.ChildElement) != 0)
		{
			// Check for static name (a cast's target is a type name, a SimpleType reference).
			if (targetType is GenesySimpleReference)
			{
				// Extract identifier value.
				string identifier = ((GenesySimpleReference)targetType).Identifier.Evaluate();

				// Find children with name.
				var children = node.ChildNodes(identifier);

				// Check if any found.
				if (children.Any())
				{
					// All children with the type's name are returned. When any exist, the
					// transform path is not tried.
					result = new GenesyOutputContainer(children.Select(a => a.Value));
					return true;
				}
			}
		}

		// Check casting through a transform.
		if ((mode & Expression.GenesyCastMode.Transform) != 0)
		{
			// Determine flags.
			GenesyTransformFlags flags = GenesyTransformFlags.None;

			if ((mode & Expression.GenesyCastMode.Explicit) != 0)
				flags |= GenesyTransformFlags.Explicit;

			// Find and cache transform.
			result = node.Transform(sourceNode, targetType, targetTypeEnvironment, targetTypeBlock, null, transformName, flags);
			// Transform returns null only when no transform was found.
			return result != null;
		}

		// Not found
		result = null;
		return false;
	}

	/// <summary>
	/// Find best transforms for this node to a given type.
	/// </summary>
	/// <param name="node">Node to investigate for transforms.</param>
	/// <param name="sourceNode">Source node from which transformation originated.</param>
	/// <param name="type">Type to transform to.</param>
	/// <param name="typeNode">Optional node end type.</param>
	/// <param name="typeEnvironment">Type environment.</param>
	/// <param name="exceptList">Optional list of transforms to be ignored.</param>
	/// <param name="transformName">Optional transform name.</param>
	/// <returns>Best transforms with similarity level.</returns>
	public static BestTransformInfo FindBestTransform(this INode node, INode sourceNode, GenesyReference type, INode typeNode, GenesyEnvironment typeEnvironment, IEnumerable<GenesyTransform> exceptList, string transformName, GenesyTransformFlags flags = GenesyTransformFlags.None)
	{
		// Access transforms.
		var transformProvider = sourceNode as IGenesyTransformProvider;

		// The transform provider is taken from the source node itself, then from resolving its
		// name, and finally from the node named "Empty".
		if (transformProvider == null)
		{
			transformProvider = ResolveSingleNode(sourceNode.Name, null, GenesyResolveFlags.Optional) as IGenesyTransformProvider;

			// Check if not found.
			if (transformProvider == null)
			{
				// Default to empty node.
				transformProvider = ResolveSingleNode("Empty", null, GenesyResolveFlags.None) as IGenesyTransformProvider;
			}
		}

		// Try instrumenting if parentless.
		if (node.Parent == null)
			node.Parent = GenesyContext.Current.ContextNode;

		// Retrieve transforms.
		var transforms = (IList<GenesyElementNodeTransform>)transformProvider.Transforms();

		// Check match, unless a named transform is required.
		if (node.Match(type) != -1 && string.IsNullOrEmpty(transformName))
			return new BestTransformInfo();

		// Find best transform.
		int transformSimilarity = -1;
		GenesyElementNodeTransform bestTransform = null;

		// Transforms are scanned from the last to the first. Only a strictly higher similarity
		// replaces the current best, so on a tie the transform nearest the end of the list wins.
		for (int loop = transforms.Count - 1; loop >= 0; loop--)
		{
			var transform = transforms[loop];

			// Check explicit.
			if ((flags & GenesyTransformFlags.Explicit) == 0 && transform.Element.IsExplicit)
				continue;

			// Check exceptions.
			if (exceptList != null && exceptList.Contains(transform.Element))
				continue;

			// Check name.
			if (!string.IsNullOrEmpty(transformName) && (transform.Element.Identifier == null || transform.Element.Identifier.Evaluate() != transformName))
				continue;

			// Check not unnamed.
			if (string.IsNullOrEmpty(transformName) && transform.Element.Identifier != null)
				continue;

			// Resolve target type.
			if (typeNode == null)
				typeNode = type.ResolveSingleNode(typeEnvironment);

			// Each candidate runs in its own new scope, so the in and out parameters set for one
			// transform do not reach the next. The continue below still disposes the block.
			using (GenesyContext.Current.BeginBlock(transform.Element, transform.Environment, GenesyContextBlockFlags.NewScope))
			{
				// Set flags
				node.SetAdopted();
				// Target, by and condition lookups resolve against the source node's resolution
				// context, not the caller's.
				GenesyContext.Current.ActiveResolutionContext = sourceNode.GetResolutionContext();

				// Load arguments.
				GenesyContext.Current.SetParameterValue("in", null, node, GenesyParameterFlags.ReadOnly, GenesyParameterCreation.CreateAlways);
				GenesyContext.Current.SetParameterValue("out", null, typeNode, GenesyParameterFlags.ReadOnly, GenesyParameterCreation.CreateAlways);

				// Determine similarity
				int similarity = -1;

				if (transform.Element.Target.IsAny)
					similarity = 0;
				else if (transform.Element.Target.IsSimpleType)
				{
					// Resolve target type.
					if (typeNode != null)
						similarity = transform.Element.Target.TypeCheck(typeNode, CheckNodeFlags.IgnoreArguments);
				}
				else
					similarity = transform.Element.Target.ResolveSingleNode(GenesyResolveFlags.NoArguments).Match(type);

				// Check match.
				if (similarity < 0)
				{
					continue;
				}

				// The costly checks below (by, through, conditions and use) run only for a
				// transform that could beat the current best.
				if (transformSimilarity < 0 || similarity > transformSimilarity)
				{
					// Determine candidate.
					bool candidate = true;

					// Check by element.
					if (transform.Element.ByElement != null)
					{
						// Resolve "by" element.
						var byNode = transform.Element.ByElement.ResolveSingleNode(GenesyResolveFlags.Optional);

						if (byNode == null)
						{
							candidate = false;
						}
						else
						{
							// Locate transform to satisfy the "by" node.
							if (byNode.FindBestTransform(byNode, type, typeNode, typeEnvironment, exceptList.AppendItem(transform.Element), transformName, GenesyTransformFlags.Explicit) == null)
								candidate = false;
						}
					}
					// Check through identifier.
					else if (transform.Element.ThroughIdentifier != null)
					{
						// The node is first routed to the through type. The except list gains this
						// transform so the nested search cannot pick it again, and explicit
						// transforms are allowed in that step. If the node already has the through
						// type, the nested result has no transform and the original one is kept.
						var bestTransformInfo = node.FindBestTransform(node, new GenesySimpleReference(transform.Element.ThroughIdentifier.Evaluate()), null, typeEnvironment, exceptList.AppendItem(transform.Element), transformName, GenesyTransformFlags.Explicit);

						if (bestTransformInfo == null)
							candidate = false;
						else if (bestTransformInfo.Transform != null)
							transform = bestTransformInfo.Transform;
					}

					if (candidate)
					{
						// Check for conditions in exceptions.
						switch (transform.Element.ConditionType)
						{
							case GenesyElementConditionType.Custom:
								// The custom condition is evaluated inside this block, so it sees
								// the in and out parameters bound above.
								if (!transform.Element.Condition.Evaluate<bool>())
									candidate = false;

								break;

							// A transform with an undefined condition acts as a fallback. Inside a
							// nested search, where the except list is non-empty, it is always
							// rejected.
							case GenesyElementConditionType.Undefined:
								if (exceptList != null && exceptList.Any())
								{
									candidate = false;
									break;
								}

								// The same search is repeated without this transform. If any other
								// transform qualifies, the fallback loses, so it is chosen only
								// when it is the sole match.
								if (node.FindBestTransform(sourceNode, type, typeNode, typeEnvironment, exceptList.AppendItem(transform.Element), transformName, flags) != null)
									candidate = false;

								break;
						}
					}

					// Found candidate.
					if (candidate)
					{
						// Check inner use.
						if (transform.Element.UseIdentifier != null)
						{
							// The use identifier hands the work to the named transform. That
							// transform replaces this one as the candidate, and it is searched
							// with the explicit flag added.
							var innerTransform = node.FindBestTransform(sourceNode, type, typeNode, typeEnvironment, exceptList.AppendItem(transform.Element), transform.Element.UseIdentifier.Evaluate(), flags | GenesyTransformFlags.Explicit);

							if (innerTransform == null)
								candidate = false;
							else
								transform = innerTransform.Transform;
						}

						// Found candidate.
						if (candidate)
						{
							// Reaching SIMILARITY_LEVELS - 1 (49) ends the scan, so the transforms
							// earlier in the list are never evaluated.
							transformSimilarity = similarity;
							bestTransform = transform;

							// Stop on absolute.
							if (transformSimilarity == SIMILARITY_LEVELS - 1)
								break;
						}
					}
				}
			}
		}

		// Check result.
		if (bestTransform != null)
			return new BestTransformInfo { Transform = bestTransform, Similarity = transformSimilarity };

		// Null means no transform applies. A BestTransformInfo with a null Transform means the
		// node already matches and needs none. Transform treats these two cases differently.
		return null;
	}

	/// <summary>
	/// Find best transform for node to a given type.
	/// </summary>
	/// <param name="node">Node to investigate for transforms.</param>
	/// <param name="sourceNode">Source node from which transformation originated.</param>
	/// <param name="targetType">Type to transform to.</param>
	/// <param name="targetTypeEnvironment">Target type environment.</param>
	/// <param name="targetTypeBlock">Optional target type block.</param>
	/// <param name="exceptList">Optional list of transforms to be ignored.</param>
	/// <param name="transformName">Optional transform name.</param>
	/// <returns>Best transform.</returns>
	public static GenesyOutputContainer Transform(this INode node, INode sourceNode, GenesyReference targetType, GenesyEnvironment targetTypeEnvironment, GenesyContainer targetTypeBlock, IEnumerable<GenesyTransform> exceptList, string transformName, GenesyTransformFlags flags = GenesyTransformFlags.None)
	{
		// Check cache.
		// A base transform (run with an except list) shares the key of the transform that called
		// it, so it neither reads nor writes the cache.
		var cacheOwner = exceptList == null ? node as IGenesyTransformCache : null;

		// The cache key is the source node, the target type and the transform name. A type block
		// is not part of the key, so a cast with a block neither reads the cache nor writes it.
		if (targetTypeBlock == null && cacheOwner != null)
		{
			var transformCache = cacheOwner.ReadTransformCache(sourceNode, targetType, transformName);

			// Check result.
			if (transformCache != null)
				return transformCache;
		}

		// Instantiate to avoid concurrency.
		node = node.EnsureInstance(GenesyContext.Current.ContextNode, NodeParentDisposition.Preserve);

		// Calculate components.
		GenesyOutputContainer menifestedResult = null;

		// The target type is resolved without the resolution cache. EnsureInstance copies it when
		// it is flagged cached, adopted or constant, before the block is appended, so a shared
		// type node is not altered.
		var typeNode = targetType.ResolveSingleNode(targetTypeEnvironment, null, GenesyResolveFlags.NoCache);

		if (targetTypeBlock != null)
		{
			// Attach type block to type.
			var typeElement = typeNode as GenesyElementNode;

			if (typeElement != null)
			{
				typeElement = typeElement.EnsureInstance();
				typeElement.AppendComponent(targetTypeBlock, targetTypeEnvironment, GenesyElementNodeComponentType.None);
				typeNode = typeElement;
			}
		}

		// Find the most fitting transform.
		var bestTransformInfo = node.FindBestTransform(sourceNode, targetType, typeNode, targetTypeEnvironment, exceptList, transformName, flags);

		if (bestTransformInfo == null)
			return null;

		// Check if didn't really needed.
		if (bestTransformInfo.Transform == null)
			return new GenesyOutputContainer(node);

		// Inside this block the node is flagged constant. The parameterless EnsureInstance then
		// returns a copy rather than this node, which keeps the transform body from changing it.
		using (GenesyContext.Current.BeginBlock(node, bestTransformInfo.Transform.Element, bestTransformInfo.Transform.Environment, GenesyContextBlockFlags.NewScope))
		{
			// Avoid caching uncessary results.
			if (node is GenesyElementNode)
				((GenesyElementNode)node).Flags.IsConstant = true;

			// Load arguments.
			GenesyContext.Current.SetParameterValue("out", null, typeNode, GenesyParameterFlags.ReadOnly, GenesyParameterCreation.CreateAlways);
			GenesyContext.Current.SetParameterValue("in", null, node, GenesyParameterFlags.ReadOnly, GenesyParameterCreation.CreateAlways).BaseElement = bestTransformInfo.Transform.Element;

			// Check by.
			if (bestTransformInfo.Transform.Element.ByElement != null)
			{
				// Resolve "by" element.
				var byNode = bestTransformInfo.Transform.Element.ByElement.ResolveSingleNode();

				// A by transform converts the by node instead and returns directly. This skips the
				// transform count and the cache write below.
				return byNode.Transform(byNode, targetType, targetTypeEnvironment, targetTypeBlock, null, transformName, GenesyTransformFlags.Explicit);
			}
			else if (bestTransformInfo.Transform.Element.IsDirect)
			{
				// Use direct target.
				var best = bestTransformInfo.Transform.Element.Target.ResolveSingleNode(GenesyResolveFlags.NoCache) as GenesyElementNode;

				// A direct transform produces a fresh instance of its target type. The environment
				// snapshot is taken after in and out are set, and it is attached together with the
				// transform element.
				best = best.CreateInstance();

				var environment = GenesyContext.Current.CreateSnapshot(null, null, GenesyContextSnapeshotFlags.None);

				// Attach condition to node.
				best.AppendComponent(bestTransformInfo.Transform.Element, environment, GenesyElementNodeComponentType.Transform);

				// Attach type block.
				if (targetTypeBlock != null)
					best.AppendComponent(targetTypeBlock, targetTypeEnvironment, GenesyElementNodeComponentType.Transform);

				menifestedResult = new GenesyOutputContainer(best);
			}
			else
			{
				// Create result placeholder.
				GenesyContext.Current.ActiveBlock.OutputNode = new GenesyElementNode("#TransformOut", GenesyContext.Current.ContextNode);

				// Create output handling.
				if (bestTransformInfo.Transform.Element.IsUnchecked)
					GenesyContext.Current.OutputListener = CreateOutputListener();
				else
					GenesyContext.Current.OutputListener = CreateOutputListener(null, targetType, targetTypeEnvironment, typeNode);

				// The listener is created with reason None, so the reason is set here. An
				// unchecked transform gets a listener with no output type.
				GenesyContext.Current.OutputListener.OutputReason = GenesyOutputReason.Transform;

				// Execute transform
				bestTransformInfo.Transform.Element.Execute();

				// Check target block.
				if (targetTypeBlock != null)
				{
					// Attach children with type.
					var result = new List<INode>();

					// With a type block, each output element gets the block as its own component,
					// on a copy if the element is flagged. Output that is not an element passes
					// through unchanged.
					foreach (var item in GenesyContext.Current.OutputListener.Container.Nodes())
					{
						var element = item as GenesyElementNode;

						if (element != null)
						{
							element = element.EnsureInstance();
							element.AppendComponent(targetTypeBlock, targetTypeEnvironment, GenesyElementNodeComponentType.Self);

							result.Add(element);
						}
						else
							result.Add(item);
					}

					menifestedResult = new GenesyOutputContainer(result);
				}
				else
				{
					// Without a type block the result is the listener's own container.
					menifestedResult = GenesyContext.Current.OutputListener.Container;
				}
			}

			// Only executed transforms are counted. Cache hits, already matching nodes and by
			// delegation are not.
			GenesyContext.Current.Stats.TransformCount++;

			// Store in cache; a result that carries a type block is not the plain cast's result.
			if (targetTypeBlock == null && cacheOwner != null && !bestTransformInfo.Transform.Element.IsNoCache)
				cacheOwner.WriteTransformCache(sourceNode, targetType, transformName, menifestedResult);

			return menifestedResult;
		}
	}

	/// <summary>
	/// Return type hierarchy.
	/// </summary>
	/// <param name="typeName">Resolvable type name.</param>
	/// <returns>Node.</returns>
	public static IEnumerable<NodeType> TypeHierarchy(string typeName)
	{
		// Resolve node.
		var node = ResolveSingleNode(typeName, null, GenesyResolveFlags.None);

		// Descend.
		return node.Types().OrderBy(a => a.Level);
	}

	/// <summary>
	/// Return type hierarchy.
	/// </summary>
	/// <param name="type">Resolvable type.</param>
	/// <returns>Node.</returns>
	public static IEnumerable<NodeType> TypeHierarchy(GenesyReference type)
	{
		return type.ResolveSingleNode().Types().OrderBy(a => a.Level);
	}

	/// <summary>
	/// The system type names, known without a declaration in the script.
	/// </summary>
	public static readonly string[] SystemTypes = ["String", "Integer", "Real", "Boolean"];

	/// <summary>
	/// Creates the global define that stands for a system type.
	/// </summary>
	/// <param name="name">System type name.</param>
	/// <returns>Define.</returns>
	public static GenesyDefine CreateSystemTypeDefine(string name)
	{
		// Global is set before Initialize, so the defaults applied are those of a global define.
		GenesyDefine define = new GenesyDefine();
		define.Modifiers |= GenesyDefineModifier.Global;
		define.Identifier = new GenesyIdentifier() { Static = name };
		// Sets the default modifiers that a parsed 'def global' gets, self(implicit) among them.
		define.Initialize(GenesyElementInitFlags.None);
		return define;
	}

	/// <summary>
	/// Find system type for given extractable value.
	/// </summary>
	/// <param name="value">Value.</param>
	/// <returns>System type.</returns>
	public static string GetSystemType(object value)
	{
		// Check for string
		if (value is string || value is char)
			return "String";

		// Check for integer
		if (value is short || value is int || value is long || value is byte || value is ushort || value is uint || value is ulong || value is sbyte)
			return "Integer";

		// char counts as String, and decimal, float and double all count as Real.
		if (value is decimal || value is float || value is double)
			return "Real";

		// Check for boolean
		if (value is bool)
			return "Boolean";

		// Check for out command.
		if (value is TextOutCommand)
			return "OutCommand";

		// Null, nodes and any other object give null, so NeedCast then looks for a node.
		return null;
	}

	/// <summary>
	/// Return a list of match value for each argument.
	/// </summary>
	/// <param name="formalArguments">Formal arguments.</param>
	/// <param name="actualArguments">Actual arguments.</param>
	/// <returns>List of match value.</returns>
	public static int[] GetArgumentsMatchIndexes(GenesyFormalArgument[] formalArguments, object[] actualArguments)
	{
		// Check for empty.
		if (formalArguments == null || formalArguments.Length == 0)
		{
			if (actualArguments != null && actualArguments.Length != 0)
				return null;

			// A function with no formal arguments and no actual arguments scores a single 1. Any
			// actual argument makes it not callable, and the method returns null.
			return new int[] { 1 };
		}

		// Run through each formal parameter.
		int[] result = new int[(formalArguments.Length)];

		// Only formal positions are scored, so actual arguments beyond them are ignored here.
		for (int loop = 0; loop < formalArguments.Length; loop++)
		{
			// Referesh.
			object actual = null;
			GenesyFormalArgument formalArgument = formalArguments[loop];

			if (actualArguments != null && loop < actualArguments.Length)
				actual = actualArguments[loop];

			// Check actual argument.
			if (actual == null)
			{
				// A missing or null actual argument scores 0 when required. When optional it
				// scores SIMILARITY_LEVELS (50), one above the value FindBestTransform treats as
				// absolute.
				if (formalArgument.IsRequired)
					result[loop] = 0;
				else
					result[loop] = SIMILARITY_LEVELS;

				continue;
			}

			// Check type.
			if (formalArgument.Type == null)
			{
				// Any value
				result[loop] = 25;
				continue;
			}

			// Extract node from value.
			var node = actual.ExtractSingleNode();

			if (node == null)
			{
				// Unknown
				result[loop] = 37;
				continue;
			}

			// Check for match.
			int matchSimilarity = node.Match(formalArgument.Type);

			if (matchSimilarity == -1)
			{
				// Not exact...
				// Try casting to target node.
				GenesyOutputContainer cast;

				// TryCast may run and cache real transforms, so scoring can have side effects.
				if (!node.TryCast(formalArgument.Type, out cast))
					result[loop] = 0;
				else
				{
					// Extract single node.
					node = cast.SingleNode();

					// Check for a single transform.
					if (node != null)
						result[loop] = (int)(node.Match(formalArgument.Type) * (2.0 / 3.0));
					else
						result[loop] = 0;
				}
			}
			else
				result[loop] = matchSimilarity;
		}

		return result;
	}

	/// <summary>
	/// Load multiple arguments by evaluating each expression.
	/// </summary>
	/// <param name="arguments">Arguments to load.</param>
	/// <returns>Arguments.</returns>
	public static object[] LoadArguments(params Expression.GenesyExpression[] arguments)
	{
		// The empty result is one shared static array, so callers must not write into it.
		if (arguments == null)
			return EMPTY_ARGUMENTS;

		// Load each.
		object[] result = new object[arguments.Length];

		for (int loop = 0; loop < result.Length; loop++)
		{
			// Expressions are evaluated left to right.
			result[loop] = arguments[loop].Evaluate();
		}

		return result;
	}

	/// <summary>
	/// Parse and evaluate an argument agains a formal argument.
	/// </summary>
	/// <param name="value">Value to load.</param>
	/// <param name="formalArgument">Formal argument describing the value.</param>
	/// <returns>Attribute.</returns>
	public static object LoadArgument(object value, GenesyFormalArgument formalArgument)
	{
		// Return value;
		return LoadValue(value, formalArgument.Type);
	}

	/// <summary>
	/// Load and cast value.
	/// </summary>
	/// <param name="value">Value to load.</param>
	/// <param name="requiredType">Type to load value into.</param>
	/// <returns>Attribute.</returns>
	public static object LoadValue(object value, GenesyReference requiredType)
	{
		// Check empty.
		if (value == null || requiredType == null)
			return value;

		// Load it.
		return LoadValue(value, requiredType, null, null, null);
	}

	/// <summary>
	/// Load and cast value.
	/// </summary>
	/// <param name="value">Value to load.</param>
	/// <param name="requiredType">Type to load value into.</param>
	/// <param name="requiredTypeNode">Required type node.</param>
	/// <param name="requiredSystemType">Required system type.</param>
	/// <param name="contextNode">Context node.</param>
	/// <returns>Attribute.</returns>
	public static object LoadValue(object value, GenesyReference requiredType, INode requiredTypeNode, Type requiredSystemType = null, INode contextNode = null)
	{
		// Check null.
		if ((requiredType == null && requiredSystemType == null) || value == null)
			return value;

		// Convert donwn to base value.
		object currentResult = value.ExtractValue(requiredSystemType, contextNode);

		// Check if casting needed.
		if (currentResult != null && requiredType != null)
		{
			// Check if needs cast.
			var needCast = NeedCast(currentResult, requiredType, requiredTypeNode);

			// Check if cast can't be determined.
			if (!needCast.HasValue || needCast.Value)
			{
				// Prepare cast.
				INodeResult castResult;

				// Check single node conversion.
				var currentNode = currentResult.ExtractSingleNode();

				// A single node is cast on its own. Otherwise every extracted node is cast and the
				// results are merged.
				if (currentNode != null)
				{
					// Perform cast on single node.
					castResult = currentNode.Cast(requiredType);
				}
				else
				{
					// Cast multiple nodes and collect result.
					var mixedResult = new NodeMixedResult();

					foreach (var result in currentResult.ExtractNodes())
						mixedResult.Append(result.Cast(requiredType));

					// Use mixed result.
					castResult = mixedResult;
				}

				// Check empty.
				currentResult = castResult.NullOneOrMany();
			}
		}

		// Return result.
		return currentResult;
	}

	/// <summary>
	/// Create instance if required from a node.
	/// </summary>
	/// <typeparam name="T">Type of the node.</typeparam>
	/// <param name="newComponent">New attribute component to be attached.</param>
	/// <param name="node">Node to check.</param>
	/// <param name="componentType">Type of the new attribute component.</param>
	/// <returns>Result node.</returns>
	public static T CreateInstance<T>(this T node, INodeComponent newComponent, NodeComponentEnvironment environment, NodeParentDisposition parentDisposition, GenesyElementNodeComponentType componentType = GenesyElementNodeComponentType.Secondary)
		where T : class, ICompositeNode, IInstanciableNode
	{
		T result;

		// The element path casts the component and environment to GenesyContainer and
		// GenesyEnvironment, and throws if they are of other types.
		if (node is GenesyElementNode)
			result = new GenesyElementNode(node as GenesyElementNode, (GenesyContainer)newComponent, (GenesyEnvironment)environment) as T;
		else
		{
			// Create instance.
			result = (T)node.CreateInstance(null);
			// Other node kinds get a plain instance with the component appended afterwards.
			result.AppendComponent(newComponent, environment);
		}

		// Adopt parent.
		if (CalculateParentDisposition(GenesyContext.Current.ContextNode, node, NodeParentDisposition.None, parentDisposition) == NodeParentDisposition.Always)
			result.Parent = GenesyContext.Current.ContextNode;

		// The flags on the context node and the node take precedence over parentDisposition, which
		// is passed here only as the default. EnsureInstance gives the caller's value precedence
		// instead.
		return result;
	}

	/// <summary>
	/// If node is a container make a snapshot of it.
	/// </summary>
	/// <typeparam name="T">Type of the node.</typeparam>
	/// <param name="node">Node to check.</param>
	/// <returns>Result node.</returns>
	public static T EnsureInstance<T>(this T node)
		where T : class, INode
	{
		var element = node as GenesyElementNode;

		// Cached, adopted and constant elements are shared, so they are copied before any change.
		// Other node kinds are always returned as they are.
		if (element != null && (element.Flags.IsCached || element.Flags.IsAdopted || element.Flags.IsConstant))
			return element.CreateInstance() as T;

		return node;
	}

	/// <summary>
	/// Adopt disposable node to a new parent.
	/// </summary>
	/// <typeparam name="T">Type of the node.</typeparam>
	/// <param name="node">Node to check.</param>
	/// <param name="newParent">New parent for node.</param>
	/// <returns>Resulting node.</returns>
	public static T EnsureInstance<T>(this T node, INode newParent, NodeParentDisposition parentDisposition = default)
		where T : class, INode
	{
		// Check same parent.
		if (node.Parent == newParent)
			return node;

		// Check circular.
		if (node.IsCircularHierarchy(newParent))
			return node;

		// Instantiate if required.
		if (CalculateParentDisposition(newParent, node, parentDisposition, NodeParentDisposition.Always) == NodeParentDisposition.Always || node.Parent == null)
		{
			// The node may be replaced by a copy here, so the disposition is computed again for
			// the copy below.
			node = node.EnsureInstance();

			if (CalculateParentDisposition(newParent, node, parentDisposition, NodeParentDisposition.Always) == NodeParentDisposition.Always || node.Parent == null)
				node.Parent = newParent;

			// Mark.
			node.SetAdopted();
		}

		// An adopted node is copied by the next parameterless EnsureInstance.
		return node;
	}

	/// <summary>
	/// Calculate distance between two nodes in the node tree.
	/// </summary>
	/// <param name="upperNode">Upper position node.</param>
	/// <param name="lowerNode">Lower position node.</param>
	/// <returns>Depth.</returns>
	public static int NodeDeepDifference(INode upperNode, INode lowerNode)
	{
		var runner = upperNode;
		int counter = 0;

		// The walk moves up from upperNode until its parent equals lowerNode's parent, or until
		// the root is reached. With upper at depth 4 and lower at depth 2 on the same branch, the
		// result is 2.
		while (runner.Parent != null && runner.Parent != lowerNode.Parent)
		{
			runner = runner.Parent;
			counter++;
		}
		return counter;
	}

	/// <summary>
	/// Calculate parent required for a given node.
	/// </summary>
	/// <param name="parentNode">Parent node.</param>
	/// <param name="node">Node.</param>
	/// <param name="requestDisposition">Request disposition.</param>
	/// <param name="defaultDisposition">Default disposition.</param>
	/// <returns>Parent disposition.</returns>
	public static NodeParentDisposition CalculateParentDisposition(INode parentNode, INode node, NodeParentDisposition requestDisposition, NodeParentDisposition defaultDisposition)
	{
		// Use request disposition.
		if (requestDisposition != NodeParentDisposition.None)
			return requestDisposition;

		// Check childrens with preserved parent, note that node is the requesting child so it must declare itself as a children.
		GenesyElementNode element = parentNode as GenesyElementNode;

		// Precedence is the requested value, then the parent's preserve-children flag, then the
		// node's preserve flag, then property nodes, and finally the default.
		if (element != null && element.Flags.IsPreserveChildrenParent)
			return NodeParentDisposition.Preserve;

		// Check element with preserved parent
		element = node as GenesyElementNode;

		if (element != null && element.Flags.IsPreserveParent)
			return NodeParentDisposition.Preserve;

		// Mark properties and their parents default to Preserve.
		if (node is GenesyPropertyNode)
			return NodeParentDisposition.Preserve;

		return defaultDisposition;
	}

	/// <summary>
	/// Load arguments into the current execution context.
	/// </summary>
	/// <param name="formalArguments">Formal list of parameters.</param>
	/// <param name="argumentsValues">Collection of evaluated values for arguments.</param>
	/// <param name="outParameters">Optional output of actual parameters in the context.</param>
	public static void LoadArguments(GenesyFormalArgument[] formalArguments, object[] argumentsValues, List<GenesyParameter> outParameters = null)
	{
		// Process.
		List<object> paramsCollection = null;
		int paramsStart = -1;

		GenesyFormalArgument formalArgument = null;

		// The loop covers the longer of the two lists. Surplus values are loaded against the last
		// formal argument seen and set under its name again, or collected when that formal
		// argument is params.
		for (int argumentsCount = Math.Max(formalArguments.Length, argumentsValues.Length), argumentIndex = 0; argumentIndex < argumentsCount; argumentIndex++)
		{
			// Check for a params parameters.
			if (paramsCollection == null)
			{
				if (argumentIndex < formalArguments.Length)
					formalArgument = formalArguments[argumentIndex];

				if (formalArgument != null && formalArgument.IsParams)
				{
					// Once a params argument is reached, every later position goes into this list.
					// Null values are left out.
					paramsCollection = new List<object>();
					// The params list is handed to the context once, while still empty. Later
					// values are appended to the same list object.
					paramsStart = argumentIndex;
				}
			}

			// Read value;
			object value = null;

			// A missing argument falls back to its default. For params, the default is used only
			// at the params position itself.
			if (argumentIndex < argumentsValues.Length)
				value = LoadArgument(argumentsValues[argumentIndex], formalArgument);
			else
			{
				// Check requirement.
				if (formalArgument.IsRequired)
					GenesyContext.Current.ExecutionControl.Exception(new GenesyRuntimeException(string.Format("Required missing argument '${0}'", formalArgument.Name)));

				// Use default.
				if (formalArgument.DefaultValue != null)
				{
					// Check for params.
					if (paramsStart == -1 || paramsStart == argumentIndex)
						value = LoadArgument(formalArgument.DefaultValue.Evaluate(), formalArgument);
				}
			}

			// Check for params.
			if (paramsCollection != null)
			{
				// Check first value.
				if (paramsCollection.Count == 0)
					GenesyContext.Current.SetParameterValue(formalArgument.Name, formalArgument.Type, paramsCollection, GenesyParameterFlags.Unchecked, GenesyParameterCreation.CreateIfNotExists);
			}
			else
				GenesyContext.Current.SetParameterValue(formalArgument.Name, formalArgument.Type, value, GenesyParameterFlags.None, GenesyParameterCreation.CreateIfNotExists);

			// Check for params.
			if (paramsCollection != null && value != null)
				paramsCollection.Add(value);

			// Store?
			if (outParameters != null)
			{
				// Output parameters get one entry per formal argument. For params, that entry is
				// made at the start position and holds the whole list.
				if (paramsCollection == null || argumentIndex == paramsStart)
				{
					// Add parameter
					if (!outParameters.Any(a => a.Name == formalArgument.Name))
						outParameters.Add(new GenesyParameter { Name = formalArgument.Name });

					// Every existing entry with this name is updated, including ones the caller
					// passed in.
					foreach (var parameter in outParameters.Where(a => a.Name == formalArgument.Name))
					{
						// Update information
						parameter.FormalArgument = formalArgument;
						parameter.Value = paramsCollection == null ? value : paramsCollection;

						if (formalArgument.IsGlobal)
							parameter.Flags |= GenesyParameterFlags.Global;
					}
				}
			}
		}
	}

	/// <summary>
	/// Return new node for output listener.
	/// </summary>
	/// <returns>Output listener node.</returns>
	public static GenesyElementNode CreateOutputListenerNode()
	{
		var result = new GenesyElementNode { Parent = GenesyContext.Current.ContextNode };

		if (result is GenesyElementNode)
		{
			result.Flags.IsComponentsExecuted = true;
			result.Flags.IsComponentsLoaded = true;
			result.Flags.IsValueLoaded = true;
			result.Flags.IsTypeOutputListener = true;
			// The preserve-parent flag makes CalculateParentDisposition return Preserve for this
			// node, so EnsureInstance does not re-parent it.
			result.Flags.IsPreserveParent = true;
		}

		return result;
	}

	/// <summary>
	/// Create a new output listener.
	/// </summary>
	/// <param name="outNode">Optional node receiving the output.</param>
	/// <returns>Output listener.</returns>
	public static IGenesyOutputListener CreateOutputListener(INode outNode = null, GenesyReference outType = null, GenesyEnvironment outTypeEnvironment = null, INode outTypeNode = null, GenesyOutputReason outReason = GenesyOutputReason.None)
	{
		IGenesyOutputListener result;

		// A string target always uses a text listener, and outNode is then ignored.
		if (outTypeNode != null && outTypeNode.IsStringNode())
			result = new GenesyTextOutputListener();
		else
		{
			if (outNode == null)
				outNode = CreateOutputListenerNode();

			result = new GenesyNodeOutputListener(outNode);
		}

		// Update infos.
		result.OutputType = outType;
		result.OutputTypeEnvironment = outTypeEnvironment;
		result.OutputTypeNode = outTypeNode;
		result.OutputReason = outReason;

		return result;
	}

	/// <summary>
	/// Add an item to an enumerable.
	/// </summary>
	/// <typeparam name="T">Type of the item.</typeparam>
	/// <param name="source">Source.</param>
	/// <param name="item">Item.</param>
	/// <returns>List.</returns>
	public static IEnumerable<T> AppendItem<T>(this IEnumerable<T> source, T item)
	{
		// A new list is always returned and the source is left unchanged. A null source counts as
		// empty, which is what lets a null except list be extended.
		List<T> result = new List<T>();

		if (source != null)
			result.AddRange(source);

		result.Add(item);

		return result;
	}

	/// <summary>
	/// Add item in the collection if not null.
	/// </summary>
	/// <typeparam name="T">Type of the item.</typeparam>
	/// <param name="source">Source.</param>
	/// <param name="item">Item.</param>
	/// <returns>Item.</returns>
	public static T AddNotNull<T>(this IList<T> source, T item)
		where T : class
	{
		// The item is returned even when it was null and not added.
		if (item != null)
			source.Add(item);

		return item;
	}

	/// <summary>
	/// Return the parser instance.
	/// </summary>
	/// <param name="usage">Usage token.</param>
	/// <returns>Parser.</returns>
	public static ILanguageParser GetParser(Guid usage)
	{
		var components = GetComponents(usage);

		// The Genesy-named parser is registered by Initialize, so Initialize must run before any
		// parser is requested.
		if (components.Parser == null)
			components.Parser = Talnovia.ServiceModel.Context.Require<ILanguageParser>("Genesy");

		return components.Parser;
	}

	/// <summary>
	/// Return the context instance.
	/// </summary>
	/// <param name="usage">Usage token.</param>
	/// <returns>Context.</returns>
	public static GenesyContext GetContext(Guid usage)
	{
		var components = GetComponents(usage);

		// Each usage token gets its own context, created on first request.
		if (components.Context == null)
			components.Context = new GenesyContext();

		return components.Context;
	}

	/// <summary>
	/// Invoke a function.
	/// </summary>
	/// <param name="source">Function to invoke.</param>
	/// <param name="arguments">Invoke expression for the function.</param>
	/// <returns>Resulting object.</returns>
	public static object Execute(this IGenesyFunction source, Expression.GenesyExpression[] arguments)
	{
		// Load arguments if not built-in.
		object[] argumentsValue = null;

		// Built-in functions receive a null value array and only the expressions, so they evaluate
		// their own arguments.
		if (!(source is GenesyBuiltInFunction))
			argumentsValue = LoadArguments(arguments);

		return source.Execute(arguments, argumentsValue, GenesyFunctionExecuteFlags.None);
	}

	/// <summary>
	/// Invoke a function.
	/// </summary>
	/// <param name="source">Function to invoke.</param>
	/// <param name="arguments">Invoke expression for the function.</param>
	/// <param name="argumentsValue">Pass through arguments to be used in the invocation.</param>
	/// <returns>Resulting object.</returns>
	public static object Execute(this IGenesyFunction source, Expression.GenesyExpression[] arguments, object[] argumentsValue)
	{
		// Return default flags.
		return source.Execute(arguments, argumentsValue, GenesyFunctionExecuteFlags.None);
	}

	/// <summary>
	/// Merge two list of parameters.
	/// </summary>
	/// <param name="first">First sequence.</param>
	/// <param name="second">Second sequence.</param>
	/// <returns>Merge result.</returns>
	public static IEnumerable<GenesyParameter> MergeParameters(IEnumerable<GenesyParameter> first, IEnumerable<GenesyParameter> second)
	{
		// Check for quick exits.
		if (first == null || !first.Any())
			return second;

		// The quick exits return a sequence as it is, duplicates included. When both sequences
		// have items, names are merged and the second sequence wins.
		if (second == null || !second.Any())
			return first;

		// Merge.
		Dictionary<string, GenesyParameter> merge = new Dictionary<string, GenesyParameter>();

		foreach (var parameter in first)
		{
			merge[parameter.Name] = parameter;
		}

		foreach (var parameter in second)
		{
			merge[parameter.Name] = parameter;
		}

		return merge.Values;
	}

	/// <summary>
	/// Return owner document of the element.
	/// </summary>
	/// <param name="element">Element.</param>
	/// <returns>Owner document.</returns>
	public static GenesyDocument GetDocument(this ILanguageElement element)
	{
		GenesyElement baseElement = element as GenesyElement;

		if (baseElement == null)
			baseElement = (element as IGenesyOwned).Owner;

		// This throws if the element has no document ancestor. A non-GenesyElement must be
		// IGenesyOwned.
		return baseElement.AncestorOrSelf().OfType<GenesyDocument>().First();
	}

	/// <summary>
	/// Return active relative node.
	/// </summary>
	/// <returns>Relative node result.</returns>
	public static INode GetActiveNode()
	{
		var block = GenesyContext.Current.ActiveBlock;

		// The first block up the chain that has a context node is used.
		while (block.ContextNode == null)
			block = block.Previous;

		return block.ContextNode;
	}
}
