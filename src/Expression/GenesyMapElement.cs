/*
 * Pairs the source and destination expressions of a map entry and writes them as "source =>
 * destination".
 */
using System.IO;
using Genesy.Nodes;

namespace Genesy.Core.Expression;

public sealed class GenesyMapElement
{
	/// <summary>
	/// In GenesyMapExpression this is the condition tested for the entry.
	/// </summary>
	public GenesyExpression Source;

	public GenesyExpression Destination;

	public sealed override string ToString()
	{
		using StringWriter stringWriter = new StringWriter();
		ToString(new IndentTextWriter(stringWriter), "");
		return stringWriter.ToString();
	}

	public void ToString(IndentTextWriter builder, string format)
	{
		Source.ToString(builder, format);
		builder.Write(" => ");
		Destination.ToString(builder, format);
	}
}
