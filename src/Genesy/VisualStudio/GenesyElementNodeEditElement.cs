/*
 * Presents a GenesyElementNode to the editor model as an INodeEditElement. It lists the node's
 * child elements, finds a child by name, and resolves a name by searching outward through parent
 * elements.
 */
using Talnovia.ServiceModel;
using Genesy.Core;
using Genesy.Core.Edit;
using Genesy.Nodes;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Genesy.VisualStudio;

public class GenesyElementNodeEditElement: Extension<GenesyElementNode>, INodeEditElement
{
	public IEnumerable<INodeEditElement> Elements()
	{
		// Components are executed first so that the Elements dictionary is filled before it is
		// read; a null dictionary gives an empty sequence.
		_instance.EnsureComponentsExecuted();
		return _instance.Elements?.Values.Select(a => a.Node.Require<INodeEditElement>()) ?? [];
	}

	public INodeEditElement FindChild(string name)
	{
		_instance.EnsureComponentsExecuted();
		return _instance.Elements?.TryGetValue(name, out GenesyElementNodeElement result) == true ? result.Node.Require<INodeEditElement>() : null;
	}

	public INodeEditElement ResolveReference(NodeEditContext context, string name)
	{
		// Looks among this element's children first, then repeats the lookup on each parent in
		// turn; null means no element up to the root has that name.
		INodeEditElement result = FindChild(name);

		if (result != null)
			return result;

		if (Parent != null)
			return Parent.ResolveReference(context, name);

		return null;
	}

	public string Name => _instance.Name;

	public INodeEditElement? Parent => _instance.Parent.Require<INodeEditElement>();

	public INodeEditElement? ContentType => _instance.ContentTypeNode().Require<INodeEditElement>();

	public IEnumerable<string>? Types => _instance.Types().Select(a => a.Name);

	public int IconIndex => 0;

	public INodeEditElement? ValueType => null;
}
