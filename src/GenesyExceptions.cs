using System;
using Genesy.Nodes;
using ParserNet;

namespace Genesy.Core;

/// <summary>
/// An error raised while a script runs. The message starts with the script position of the
/// active element when one is known.
/// </summary>
[Serializable]
public class GenesyRuntimeException : Exception
{
	public GenesyRuntimeException(string message)
		: base(GenesyExceptionText.Locate(message, GenesyContext.Current?.ActiveElement?.ParseNode))
	{ }
}

/// <summary>
/// Raised when a node cannot be cast to the requested type.
/// </summary>
[Serializable]
public class GenesyInvalidCastException : GenesyRuntimeException
{
	public GenesyInvalidCastException(INode node, string targetType)
		: base($"Cannot cast node '{node?.Name}' to type '{targetType}'.")
	{ }
}

/// <summary>
/// An error found while a script is loaded or initialized; Position and FileName point at the
/// element's source when it was parsed from a file.
/// </summary>
[Serializable]
public class GenesySemanticException : GenesyLanguageException
{
	public GenesySemanticException(string message, ILanguageElement element)
		: base(GenesyExceptionText.Locate(message, element?.ParseNode, FindFileName(element)))
	{
		if (element?.ParseNode != null)
			Position = element.ParseNode.TextStart;
		FileName = FindFileName(element);
	}

	/// <summary>
	/// The parse tree root carries the file name; a code-built element takes it from its document.
	/// </summary>
	private static string FindFileName(ILanguageElement element)
	{
		if (element?.ParseNode != null)
			return element.ParseNode.Root.FileName;

		for (var e = element as GenesyElement ?? (element as IGenesyOwned)?.Owner; e != null; e = e.Parent)
			if (e is GenesyDocument document)
				return document.FileName;

		return null;
	}
}

/// <summary>
/// Builds exception messages in the form "file(line,column): message", as the parser writes its
/// syntax errors, leaving out what is not known.
/// </summary>
internal static class GenesyExceptionText
{
	public static string Locate(string message, DeriveNode node)
	{
		return Locate(message, node, node?.Root.FileName);
	}

	public static string Locate(string message, DeriveNode node, string fileName)
	{
		var position = node != null ? $"({node.TextStart.LineIndex},{node.TextStart.LineColumnIndex})" : "";

		if (string.IsNullOrEmpty(fileName) && position.Length == 0)
			return message;

		return $"{(string.IsNullOrEmpty(fileName) ? "" : System.IO.Path.GetFileName(fileName))}{position}: {message}";
	}
}
