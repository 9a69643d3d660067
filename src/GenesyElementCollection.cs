using System.Collections.ObjectModel;

namespace Genesy.Core;

/// <summary>
/// The ordered child list of a container. Adding or inserting an element makes the owner its
/// Parent, which Initialize and FindAncestorContainer rely on.
/// </summary>
public sealed class GenesyElementCollection : Collection<GenesyElement>
{
	private readonly GenesyContainer _owner;

	public GenesyElementCollection(GenesyContainer owner)
	{
		_owner = owner;
	}

	protected override void InsertItem(int index, GenesyElement item)
	{
		item.Parent = _owner;
		base.InsertItem(index, item);
	}

	protected override void SetItem(int index, GenesyElement item)
	{
		item.Parent = _owner;
		base.SetItem(index, item);
	}
}
