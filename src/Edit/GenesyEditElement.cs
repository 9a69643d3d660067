/*
 * Models named elements for the editor. Each GenesyEditElement merges every define, function,
 * property or alias that shares one name under one parent into a list of components. From those
 * components it derives type names, inherited components, children, and content and value types.
 * All of these are loaded lazily behind flags. AddComponent clears the components and children
 * flags, so the next query loads them again. LoadComponents repeats until neither following define
 * types nor looking up the element's own type names adds anything. Name lookup walks up the
 * parents, and at the root an element is created for a built-in system type name the first time it
 * is asked for.
 */
using Talnovia.ServiceModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Genesy.Core.Edit
{
    public class GenesyEditElement : ServiceObject, Genesy.Nodes.INodeEditElement
    {
        /// <summary>
        /// The first three bits record which lazy parts are loaded. Function, Property and Alias
        /// record which kinds of component have been added.
        /// </summary>
        [Flags]
        protected enum ElementFlags
        {
            None                = 0,
            ComponentsLoaded    = 1,
            ChildrenLoaded      = 2,
            ContentTypeLoaded   = 4,
            Function            = 8,
            Property            = 16,
            Alias               = 32
        }

        /// <summary>
        /// InheritLoaded marks a component whose define types have already been followed by
        /// LoadInheritComponents.
        /// </summary>
        [Flags]
        protected enum ComponentFlags
        { 
            None                = 0,
            ChildLoaded         = 1,
            InheritLoaded       = 2,
        }

        /// <summary>
        /// SelfLoaded marks a type name that LoadSelfComponents has already looked up and turned
        /// into components.
        /// </summary>
        [Flags]
        protected enum TypeFlags
        { 
            None                = 0,
            SelfLoaded          = 1,
        }

        protected class TypeInfo
        { 
            public string           Name;
            public TypeFlags        Flags;
        }

        protected class ComponentInfo
        { 
            public GenesyElement    Element;
            public ComponentFlags   Flags;
        }

        /// <summary>
        /// Children keyed and sorted by name. It stays null until the first child is appended.
        /// </summary>
        protected SortedDictionary<string, GenesyEditElement>?  _elements;
        /// <summary>
        /// Kept in the order added; the first named define among them becomes the main define.
        /// </summary>
        protected List<ComponentInfo>                           _components;
        /// <summary>
        /// Names to be looked up as components. It holds the element's own name after Clear, plus
        /// the name of each named define that was added.
        /// </summary>
        protected List<TypeInfo>                                _types;
        protected GenesyEditElement?                            _parent;
        /// <summary>
        /// The first named define that was added. It supplies the name, the context for type
        /// lookups and the scope test for local defines.
        /// </summary>
        protected GenesyDefine?                                 _mainDefine;
        protected ElementFlags                                  _flags;
        protected GenesyEditElement?                            _contentType;
        protected GenesyEditElement?                            _valueType;
        protected string?                                       _name;

        public GenesyEditElement(GenesyEditElement? parent = null)
        {
            _parent     = parent;
            _components = new List<ComponentInfo>();
            _types      = new List<TypeInfo>();
        }
        /// <summary>
        /// Copies the main define and the component elements to a fresh element under the same
        /// parent; flags and cached children start empty, so the copy reloads everything on demand.
        /// </summary>
        public GenesyEditElement CreateInstance()
        {
            return CreateInstance(_parent);
        }

        /// <summary>
        /// The new parent decides where ResolveReference and AddComponent(string) continue their
        /// search upward.
        /// </summary>
        public GenesyEditElement CreateInstance(GenesyEditElement? newParent)
        {
            var result = new GenesyEditElement(newParent)
            {
                _mainDefine = _mainDefine,
            };
            foreach (var component in _components)
            {
                result.AddComponent(component.Element);
            }
            return result;
        }

        protected void EnsureChildren()
        {
            if ((_flags & ElementFlags.ChildrenLoaded) != 0)
                return;
            LoadChildren();
        }

        protected void EnsureComponents()
        {
            if ((_flags & ElementFlags.ComponentsLoaded) != 0)
                return;
            LoadComponents();
        }

        protected void EnsureContentType()
        { 
            if ((_flags & ElementFlags.ContentTypeLoaded) != 0)
                return;
            LoadContentType();
        }

        /// <summary>
        /// The flag is set first so that lookups made during the load, which reach EnsureComponents
        /// on this element, do not start a second load. Each component that is added clears the
        /// flag again, so the next EnsureComponents runs one more pass, which finds everything
        /// already marked and adds nothing.
        /// </summary>
        protected void LoadComponents()
        {
            _flags |= ElementFlags.ComponentsLoaded;
            bool continueLoading;
            // Example: for a define Shape whose types name Base, the inherit step adds Base's
            // components, which puts "Base" into _types. The self step then adds every visible
            // define named Base, and the loop goes round again because something was added.
            do
            { 
                continueLoading = false;
                if (LoadInheritComponents())
                    continueLoading = true;
                if (LoadSelfComponents())
                    continueLoading = true;
            }
            while (continueLoading);
        }

        /// <summary>
        /// Children of all components are merged, so a name that appears under several components
        /// becomes one child element holding all of them.
        /// </summary>
        protected void LoadChildren()
        {
            EnsureComponents();
            _flags |= ElementFlags.ChildrenLoaded;
            if (_elements != null)
                _elements.Clear();
            foreach (var component in _components)
            {
                foreach (var child in GenesyEditCore.GetStaticChildren(component.Element))
                {
                    AppendChild(child);
                }
            }
        }

        /// <summary>
        /// An index loop is used because AddComponent can append new names to _types during the
        /// loop; those names are handled in the same pass, where a foreach would throw.
        /// </summary>
        protected bool LoadSelfComponents()
        {
            bool loadedValue = false;
            for (int i = 0; i < _types.Count; i++)
            { 
                var type = _types[i];
                if ((type.Flags & TypeFlags.SelfLoaded) == 0)
                {
                    type.Flags |= TypeFlags.SelfLoaded;
                    if (AddComponent(type.Name))
                        loadedValue = true;
                }
            }
            return loadedValue;
        }
       
        /// <summary>
        /// _components can grow while this runs, so it is walked by index and new entries are
        /// processed in the same pass. The context is built once, on the first type that needs it.
        /// </summary>
        protected bool LoadInheritComponents()
        {
            bool loadedValue = false;
            NodeEditContext? context = null;
            for (int i = 0; i < _components.Count; i++)
            {
                var component = _components[i];
                if ((component.Flags & ComponentFlags.InheritLoaded) == 0)
                {
                    component.Flags |= ComponentFlags.InheritLoaded;
                    if (_components[i].Element is GenesyDefine define)
                    {
                        if (define.Types != null)
                        { 
                            foreach (var type in define.Types)
                            {
                                if (context == null)
                                    context = new NodeEditContext() { Root = Root, Element = MainDefine, EditElement = this };
                                // Asking for the type's Components triggers that type element's
                                // own component load before its components are copied here.
                                if (GenesyEditCore.GetElementType(context, type) is GenesyEditElement elementType)
                                {
                                    foreach (var childElement in elementType.Components)
                                    {
                                        if (AddComponent(childElement))
                                            loadedValue = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return loadedValue;
        }

        /// <summary>
        /// The main define's expression sets the value type first. The first component that is a
        /// define with a content type, a typed property, an alias, or a function of kind Function
        /// with a type then decides the result, and the loop stops there. Defines without a content
        /// type are passed over.
        /// </summary>
        protected void LoadContentType()
        {
            _flags |= ElementFlags.ContentTypeLoaded;
            if (MainDefine != null && MainDefine.Expression != null)
            {
                _valueType = (GenesyEditElement?)GenesyEditCore.GetElementType(new NodeEditContext(Root, this), MainDefine.Expression);
            }
            foreach (var component in _components.Select(a => a.Element))
            { 
                if (component is GenesyDefine define && define.ContentType != null)
                { 
                    var elementType = (GenesyEditElement?)GenesyEditCore.GetElementType(new NodeEditContext(Root, this), define.ContentType);
                    // ContentTarget bits choose whether the define's content type applies to
                    // children, to the value, or to both.
                    if ((define.ContentTarget & GenesyDefineContentTarget.Children) != 0)
                        _contentType = elementType;
                    if ((define.ContentTarget & GenesyDefineContentTarget.Value) != 0)
                        _valueType = elementType;
                    break;
                }
                else if (component is GenesyProperty property && property.Type != null)
                {
                    var elementType = (GenesyEditElement?)GenesyEditCore.GetElementType(new NodeEditContext(Root, this), property.Type);
                    _contentType = elementType;
                    _valueType = elementType;
                    break;
                }
                else if (component is GenesyAlias alias)
                {
                    _contentType = (GenesyEditElement?)GenesyEditCore.GetElementType(new NodeEditContext(Root, this), alias.Expression);
                    if (_contentType == null)
                        break;
                    // An alias takes its value type from the element its expression resolves to.
                    _valueType = _contentType.ValueType;
                    break;
                }
                else if (component is GenesyFunction function && function.FunctionType == GenesyFunctionType.Function && function.Type != null)
                { 
                    // A function sets only the content type; the value type stays whatever the
                    // main define's expression gave.
                    _contentType = (GenesyEditElement?)GenesyEditCore.GetElementType(new NodeEditContext(Root, this), function.Type);
                    break;
                }
            }
        }

        /// <summary>
        /// Resets the element so that its next load rebuilds components by looking up its own name;
        /// _name and _mainDefine are kept, which is what supplies that name.
        /// </summary>
        public void Clear()
        {
            _flags = ElementFlags.None;
            if (_elements != null)
                _elements.Clear();
            _components.Clear();
            _types.Clear();
            _contentType = null;
            _valueType = null;
            if (!String.IsNullOrEmpty(Name))
            {
                _types.Add(new TypeInfo() { Name = Name });
            }
        }

        /// <summary>
        /// Searches this element and every ancestor, not just the nearest one. At each level it
        /// adds the defines of the child with that name that are global, or that are local and
        /// belong to this element's main define. It returns true if any define was newly added.
        /// </summary>
        public bool AddComponent(string name)
        {
            bool loadedValue = false;
            GenesyEditElement? element = this;
            while (element != null)
            {
                var child = element.FindChild(name);
                if (child != null)
                {
                    foreach (var componentDefine in child._components.Select(a => a.Element).OfType<GenesyDefine>())
                    {
                        if (componentDefine.IsGlobal || (componentDefine.IsLocal && componentDefine.Parent == _mainDefine))
                        {
                            if (AddComponent(componentDefine))
                                loadedValue = true;
                        }
                    }
                }
                element = element.Parent;
            }
            return loadedValue;
        }

        /// <summary>
        /// A component already present, compared by reference, is ignored and false is returned.
        /// Otherwise the component is added, the caches are reset and the result is true.
        /// </summary>
        public bool AddComponent(GenesyElement component)
        {
            if (_components.Any(a => a.Element == component))
                return false;
            _components.Add(new ComponentInfo() 
            { 
                Element = component,
            });
            if (component is GenesyDefine define)
            {
                var componentName = define.Identifier.Static;
                if (!String.IsNullOrEmpty(componentName))
                {
                    if (_mainDefine == null)
                    { 
                        _mainDefine = define;
                        _name = _mainDefine.Identifier.Static;
                    }
                    // Recording the define's own name as a type makes LoadSelfComponents gather
                    // the other visible defines with the same name.
                    if (!_types.Any(a => a.Name == componentName))
                        _types.Add(new TypeInfo() { Name = componentName });
                }
                // An override of this element's own name drops every earlier component but itself,
                // as a run does; an inherited one drops nothing. Type names stay in _types.
                if (define.IsOverride && componentName == _name)
                    _components.RemoveAll(a => a.Element != component);
            }
            if (component is GenesyFunction function)
            { 
                // Functions, aliases and properties overwrite _name each time one is added, so the
                // latest one added wins.
                _name = function.Identifier.Static;
                _flags |= ElementFlags.Function;
            }
            if (component is GenesyAlias alias)
            {
                _name = alias.Identifier.Static;
                _flags |= ElementFlags.Alias;
            }
            if (component is GenesyProperty property)
            { 
                _name = property.Identifier.Static;
                _flags |= ElementFlags.Property;
            }
            // The new component can change the set of children and inherited components, so the
            // child cache is emptied and both load flags are turned off. The flags are tested
            // first so that ^= only ever clears a bit.
            if (_elements != null)
                _elements.Clear();
            if ((_flags & ElementFlags.ChildrenLoaded) != 0)
                _flags ^= ElementFlags.ChildrenLoaded;
            if ((_flags & ElementFlags.ComponentsLoaded) != 0)
                _flags ^= ElementFlags.ComponentsLoaded;
            return true;
        }

        /// <summary>
        /// Children with a define, function, property or alias are keyed by their identifier; other
        /// nodes are keyed by their "H" format text. A null or empty key drops the child.
        /// </summary>
        public void AppendChild(GenesyElement childElement)
        {
            if (_elements == null)
                _elements = new SortedDictionary<string, GenesyEditElement>();
            string childName;
            if (childElement is GenesyDefine define)
                childName = define.Identifier.Static!;
            else if (childElement is GenesyFunction function)
                childName = function.Identifier.Static!;
            else if (childElement is GenesyProperty property)
                childName = property.Identifier.Static!;
            else if (childElement is GenesyAlias alias)
                childName = alias.Identifier.Static!;
            else
                childName = childElement.ToString("H", null);
            if (String.IsNullOrEmpty(childName))
                return;
            if (!_elements.TryGetValue(childName, out var childEditElement))
            {
                childEditElement = new GenesyEditElement(this);
                _elements[childName] = childEditElement;
            }
            childEditElement.AddComponent(childElement);
            // Setting the flag keeps children appended by hand, as the session does for its global
            // element, from being wiped by a later LoadChildren, since that method clears
            // _elements.
            _flags |= ElementFlags.ChildrenLoaded;
        }

        /// <summary>
        /// The lookup is an exact key match using the dictionary's comparer, after any pending
        /// child load.
        /// </summary>
        public GenesyEditElement? FindChild(string name)
        {
            EnsureChildren();
            GenesyEditElement? element;
            if (_elements != null && _elements.TryGetValue(name, out element))
                return element;
            else
                return null;
        }
        /// <summary>
        /// Returns only the direct static children of each component that are GenesyTransform
        /// nodes.
        /// </summary>
        public IEnumerable<GenesyTransform> Transforms()
        {
            EnsureComponents();
            return _components.SelectMany(component => GenesyEditCore.GetStaticChildren(component.Element).OfType<GenesyTransform>());
        }

        public GenesyEditElement? ResolveReference(NodeEditContext context, string name)
        {
            var element = FindChild(name);
            if (element != null)
            { 
                // A child counts only if its main define is global or local. Otherwise, for
                // instance for a function or property without a define, the search moves on to the
                // parent.
                if (element.MainDefine != null && (element.MainDefine.IsGlobal || element.MainDefine.IsLocal))
                    return element;
            }
            if (_parent == null)
            { 
                // At the root the built-in names are added as global defines, and found from then
                // on.
                if (GenesyCore.SystemTypes.Contains(name))
                {
                    // The intrinsic element has no parent, and it is cached under the name so
                    // later lookups find it through FindChild.
                    var intrinsic = new GenesyEditElement();
                    intrinsic.AddComponent(GenesyCore.CreateSystemTypeDefine(name));
                    if (_elements == null)
                        _elements = new SortedDictionary<string, GenesyEditElement>();
                    _elements[name] = intrinsic;
                    return intrinsic;
                }

                return null;
            }
            return _parent.ResolveReference(context, name);
        }
        public IEnumerable<GenesyEditElement> Elements()
        { 
            EnsureChildren();
            if (_elements == null)
                return Enumerable.Empty<GenesyEditElement>();
            // Children without a main define and without a function, property or alias component,
            // such as those keyed by their "H" text, are hidden.
            return _elements.Values.Where(a => a.MainDefine != null || a.IsFunction || a.IsProperty || a.IsAlias);
        }
        public bool IsFunction => (_flags & ElementFlags.Function) != 0;
        public bool IsProperty => (_flags & ElementFlags.Property) != 0;
        public bool IsAlias => (_flags & ElementFlags.Alias) != 0;
        public IEnumerable<GenesyElement> Components
        { 
            get
            {
                EnsureComponents();
                return _components.Select(a => a.Element);
            }
        }
        /// <summary>
        /// Walks up the parent links to the element that has no parent.
        /// </summary>
        public GenesyEditElement Root
        {
            get
            {
                if (_parent == null)
                    return this;
                return _parent.Root!;
            }
        }
        public GenesyEditElement? ContentType
        { 
            get
            { 
                // AddComponent does not clear this flag, so the content and value types stay as
                // first computed until Clear is called.
                EnsureContentType();
                return _contentType;
            }
        }
        public GenesyEditElement? ValueType
        {
            get
            {
                EnsureContentType();
                return _valueType;
            }
        }
        public string? Name => _name;
        public GenesyEditElement? Parent => _parent;
        // Inherited types come with the components, so they are loaded first, as Components does.
        public IEnumerable<string> Types
        {
            get
            {
                EnsureComponents();
                return _types.Select(a => a.Name);
            }
        }
        public GenesyDefine?    MainDefine => _mainDefine;


        /// <summary>
        /// The explicit interface members forward to the typed members above; the icon index is
        /// always 0.
        /// </summary>
        Genesy.Nodes.INodeEditElement Genesy.Nodes.INodeEditElement.ResolveReference(NodeEditContext context, string name) => ResolveReference(context, name);
        Genesy.Nodes.INodeEditElement Genesy.Nodes.INodeEditElement.FindChild(string name) => FindChild(name);
        Genesy.Nodes.INodeEditElement Genesy.Nodes.INodeEditElement.Parent => Parent;
        Genesy.Nodes.INodeEditElement Genesy.Nodes.INodeEditElement.ContentType => ContentType;
        Genesy.Nodes.INodeEditElement Genesy.Nodes.INodeEditElement.ValueType => ValueType;
        IEnumerable<Genesy.Nodes.INodeEditElement> Genesy.Nodes.INodeEditElement.Elements () => Elements();
        int Genesy.Nodes.INodeEditElement.IconIndex => 0;
    }
}
