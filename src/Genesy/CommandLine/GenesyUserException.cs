using System;
using Genesy.Core;
using ParserNet;

namespace Genesy.CommandLine;

/// <summary>
/// An error message of the script itself (<c>message error</c>), raised at the element that wrote
/// it so that the run stops there.
/// </summary>
[Serializable]
public class GenesyUserException : GenesyLanguageException
{
	public GenesyUserException(DeriveNode parseNode, string message)
		: base(GenesyExceptionText.Locate(message, parseNode))
	{
		if (parseNode != null)
		{
			Position = parseNode.TextStart;
			FileName = parseNode.Root.FileName;
		}
	}
}
