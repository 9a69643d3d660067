/*
 * Extension methods that register .NET methods as script functions in a global catalog. The
 * string-based overloads look up a public instance or static method by name and throw
 * ArgumentException when none is found. RegisterType and RegisterObject scan for methods marked
 * with GenesyFunctionAttribute. Each match is registered under its attribute name, or the method
 * name if that is empty, plus an inline name when one is given. Static methods are registered with
 * a null target, and instance methods with the object as their target.
 */
using System.Extension;
using System.Reflection;

namespace Genesy.Core;

//---------------------------------------------------------------------------------------
//	IGenesyGlobalCatalogExtender
public static class IGenesyGlobalCatalogExtender
{
	//-----------------------------------------------------------------------------------
	//	RegisterFunction
	public static void RegisterFunction(this IGenesyGlobalCatalog catalog, string name, object instance, string methodName)
	{
		// GetMethod by name throws AmbiguousMatchException when the name is overloaded, so only
		// names with a single public instance method can be registered this way.
		var methodInfo = instance.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public);
		if (methodInfo == null)
			throw new ArgumentException(System.String.Format("Method '{0}' does not exists in '{1}'.", methodName, instance.GetType().FullName));
		catalog.RegisterFunction(name, instance, methodInfo);
	}

	//-----------------------------------------------------------------------------------
	//	RegisterFunction
	public static void RegisterFunction(this IGenesyGlobalCatalog catalog, string name, Type objectType, string methodName)
	{
		// Only public static methods are searched, which is why the catalog is given a null
		// target.
		var methodInfo = objectType.GetMethod(methodName, BindingFlags.Static | BindingFlags.Public);
		if (methodInfo == null)
			throw new ArgumentException(System.String.Format("Static method '{0}' does not exists in '{1}'.", methodName, objectType.FullName));
		catalog.RegisterFunction(name, null, methodInfo);
	}

	//-----------------------------------------------------------------------------------
	//	RegisterFunction
	public static void RegisterFunction(this IGenesyGlobalCatalog catalog, string name, MethodInfo method)
	{
		catalog.RegisterFunction(name, null, method);
	}

	//-----------------------------------------------------------------------------------
	//	RegisterType
	public static void RegisterType(this IGenesyGlobalCatalog catalog, Type type)
	{
		foreach (var methodInfo in type.GetMethods(BindingFlags.Static | BindingFlags.Public))
		{
			var functionAttribute = methodInfo.FindAttribute<GenesyFunctionAttribute>();
			if (functionAttribute != null)
			{
				// A method marked ("list.count", "count") is registered as list.count and also
				// inline as count; with an empty attribute name, the method's own name is used.
				catalog.RegisterFunction(String.IsNullOrEmpty(functionAttribute.Name) ? methodInfo.Name : functionAttribute.Name, methodInfo);
				if (!String.IsNullOrEmpty(functionAttribute.InlineName))
					catalog.RegisterInlineFunction(functionAttribute.InlineName, null, methodInfo);
			}
		}
	}

	//-----------------------------------------------------------------------------------
	//	RegisterObject
	public static void RegisterObject(this IGenesyGlobalCatalog catalog, object obj)
	{
		// Public instance methods marked with GenesyFunctionAttribute are registered, with the object
		// as their call target.
		foreach (var methodInfo in obj.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public))
		{
			var functionAttribute = methodInfo.FindAttribute<GenesyFunctionAttribute>();
			if (functionAttribute != null)
			{
				catalog.RegisterFunction(String.IsNullOrEmpty(functionAttribute.Name) ? methodInfo.Name : functionAttribute.Name, obj, methodInfo);
				if (!String.IsNullOrEmpty(functionAttribute.InlineName))
					catalog.RegisterInlineFunction(functionAttribute.InlineName, obj, methodInfo);
			}
		}
	}
}
