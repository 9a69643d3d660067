/*
 * Plain data holder pairing a name with an array of type strings.
 */
namespace Genesy.Core;

public class GroupAccessData
{
	public string Name;
	public string[] Types;
}
