/*
 * Implements a tree node whose children, named elements, functions, transforms, filters,
 * collectors, tags and value are produced by running an ordered list of attached components. The
 * work is lazy and happens in two phases guarded by Flags. LoadComponents grows the component list
 * with inherited, self-type and dynamic components taken from other nodes until the count stops
 * changing. ExecuteComponents then sorts the list and runs each component, which calls back into
 * the Append methods to fill this node's tables. Reads such as ChildNodes, ResolveSingleNode, Tags
 * or Value start those phases on demand, most mutations call ClearCache, and Unload resets flags
 * and tables so the next read rebuilds them.
 */
using Talnovia.ServiceModel;
using Genesy.Core.Expression;
using Genesy.Nodes;
using System.Collections;
using System.Diagnostics;
using System.Extension;

namespace Genesy.Core;

/// <summary>
/// The many interfaces all read the same lazily built tables, so each public query brings the node
/// to the executed state before it reads them.
/// </summary>
[DebuggerDisplay("{DebugName}")]
public sealed class GenesyElementNode : ServiceObject, IInstanciableNode, IGenesyNode, IGenesyFunctionResolver, IGenesyTransformCache, ICompositeNode, IGenesyTaggable, INodeResolver, IGenesyResolutionContextProvider, IGenesyTransformProvider, IExecutable {

    #region --- Declarations ---

    /// <summary>
    /// Transform results keyed by the string form of the target type joined to the transform name
    /// with an underscore; ClearCache empties it.
    /// </summary>
    private Dictionary<string, GenesyOutputContainer> _transformCache;
    /// <summary>
    /// Collect results; an entry is matched by EqualsCollect on element type, context and flags,
    /// and ClearCache empties the list.
    /// </summary>
    private List<GenesyCollectCacheEntry> _collectCache;

    /// <summary>
    /// Named elements and properties, keyed by the evaluated identifier; null until the first
    /// AppendElement or AppendProperty, emptied by Unload and reset to null by Clear.
    /// </summary>
    private Dictionary<string, GenesyElementNodeElement> _elements = null;
    /// <summary>
    /// Functions, dynamic function groups and aliases share this one name space, so a later append
    /// under an existing name replaces the earlier entry.
    /// </summary>
    private Dictionary<string, IGenesyFunction> _localFunctions;
    private List<GenesyElementNodeTransform> _localTransforms;
    private List<GenesyElementNodeFilter> _localFilters;
    /// <summary>
    /// On-handlers registered on this node; LoadDynamicComponents on each descendant reads them and
    /// attaches the ones whose target query matches that descendant.
    /// </summary>
    private List<GenesyElementNodeDynamicComponent> _dynamicComponents;
    /// <summary>
    /// Kept sorted with GenesyCollectorComparer after every add or remove.
    /// </summary>
    private List<IGenesyCollector> _collectors;
    /// <summary>
    /// Parameters that PrepareEnvironment layers over every component environment of this node;
    /// AppendParameter keeps names unique.
    /// </summary>
    private List<GenesyParameter> _globalParameters;
    List<GenesyElementNodeTag> _tags;

    /// <summary>
    /// Snapshot taken at the end of LoadComponents; IsCacheValid compares this context and the two
    /// version counters below with the current ones.
    /// </summary>
    internal GenesyContext _loadedContext;
    private int _loadedGlobalCacheVersion;
    private int _loadedGlobalResolverVersion;
    /// <summary>
    /// Raised when a type environment gains an element or function, which fires
    /// ResolverVersionChanged through the private setter.
    /// </summary>
    private int _resolverVersion;

    /// <summary>
    /// Holds both lifecycle state (loading, loaded, executing, executed, value loaded, checked) and
    /// behaviour switches taken from definitions during LoadComponent.
    /// </summary>
    public GenesyElementNodeFlags Flags;

    #endregion

    #region --- Services ---

    /// <summary>
    /// Node this one was copied from; CanLoad requires it to be set when IsInstanceOnly is set.
    /// </summary>
    private GenesyElementNode _instanceSourceNode;
    /// <summary>
    /// Component of the owning node that was executing when this node was appended, recorded
    /// through SetSourceComponent.
    /// </summary>
    private INodeComponentInstance _sourceComponent;
    private List<INode> _childNodes;
    private List<GenesyNodeType> _types;
    private List<GenesyElementNodeComponent> _components;
    private INode _parent;
    private string _name;
    private object _value;
    /// <summary>
    /// First component appended with the Main flag; ResolveSingleNode reads its definition to
    /// decide global or local visibility.
    /// </summary>
    private GenesyElementNodeComponent _mainComponent;
    /// <summary>
    /// Set only while ExecuteComponent runs, so every Append call can record which component
    /// produced its entry; null outside execution.
    /// </summary>
    private GenesyElementNodeComponent _executingComponent;
    private GenesyResolutionContext _resolutionContext;
    private GenesyStaticNodeResolver _externalLocalResolver;
    /// <summary>
    /// Set by LoadComponent when a definition targets children; the default ExecuteComponent builds
    /// its output listener from it.
    /// </summary>
    private GenesyComponentValue<GenesyReference> _childrenContentType;
    /// <summary>
    /// Set by LoadComponent when a definition targets the value; PrepareValue converts values
    /// through it.
    /// </summary>
    private GenesyComponentValue<GenesyReference> _valueContentType;
    /// <summary>
    /// UID element and its cached text; Identifier fills _identifierValue once and AppendUid or
    /// Unload reset it.
    /// </summary>
    private GenesyComponentValue<GenesyUid> _identifier;
    private string _identifierValue;
    #endregion

    #region --- Init ---

    /// <summary>
    /// Used by CreateInstance, which fills the empty node afterwards.
    /// </summary>
    public GenesyElementNode() {
        Initialize();
    }

    /// <summary>
    /// Name and parent are set directly; no component is attached, so loading and execution return
    /// early until one is appended.
    /// </summary>
    public GenesyElementNode(string name, INode parent) {
        Initialize();
        _name = name;
        _parent = parent;
    }

    /// <summary>
    /// Copies parent, validity and every component of the source, keeping each component's deep,
    /// level, sequence, order, type and source node.
    /// </summary>
    public GenesyElementNode(GenesyElementNode sourceNode) {
        Initialize();
        SetSourceNode(sourceNode);
    }

    /// <summary>
    /// The extra component is placed one level below the lowest copied level; for example, copied
    /// levels 0 to 2 give it level -1.
    /// </summary>
    public GenesyElementNode(GenesyElementNode sourceNode, GenesyContainer newComponent, GenesyEnvironment newComponentEnvironment) {
        Initialize();
        SetSourceNode(sourceNode);
        AppendComponent(newComponent, newComponentEnvironment, 0, GetMinComponentsLevel() - 1, 0, -1, GenesyElementNodeComponentType.Secondary, null);
    }

    /// <summary>
    /// The component is both Main and Primary at deep and level 0, so LoadComponent takes it as
    /// main component and, when no name exists, takes the name from its identifier.
    /// </summary>
    public GenesyElementNode(GenesyContainer component, GenesyEnvironment environment, INode parent) {
        Initialize();
        _parent = parent;
        AppendComponent(component, environment, 0, 0, 0, -1, GenesyElementNodeComponentType.Main | GenesyElementNodeComponentType.Primary, null);
    }

    /// <summary>
    /// Components(true) loads the source's components first, so the copy receives the fully
    /// expanded list including inherited and self components.
    /// </summary>
    void SetSourceNode(GenesyElementNode sourceNode) {
        _instanceSourceNode = sourceNode;
        _parent = sourceNode._parent;
        if (_instanceSourceNode.Flags.IsValidInstance) {
            Flags.IsValidInstance = true;
        }

        foreach (var component in sourceNode.Components(true)) {
            AppendComponent(component.Component, component.Environment, component.Deep, component.Level, component.Sequence, component.Order, component.Flags.Type, component.SourceNode);
        }
    }

    /// <summary>
    /// Clear calls this again after nulling the fields, so a cleared node has empty component and
    /// type lists again.
    /// </summary>
    void Initialize() {
        _components = new List<GenesyElementNodeComponent>();
        _types = new List<GenesyNodeType>();
    }

    #endregion

    #region --- INamedNode Implementation ---

    public string Name => _name;

    #endregion

    #region --- INode Implementation ---

    /// <summary>
    /// A new parent changes ParentResolutionContext and the ancestor walk in LoadDynamicComponents,
    /// so loaded and executed state is dropped; assigning the same parent is a no-op.
    /// </summary>
    public INode Parent {
        get => _parent;
        set {
            if (_parent == value) return;
            _parent = value;
            Unload(GenesyElementNodeUnloadReason.ParentChanged);
        }
    }

    private string DebugName => _name;

    /// <summary>
    /// Types come from self-implicit definitions seen in LoadComponent and are sorted by level in
    /// LoadComponents, so components must be loaded first.
    /// </summary>
    public IEnumerable<NodeType> Types() {
        EnsureComponents();
        return _types.Cast<NodeType>();
    }

    #endregion

    #region --- IValueNode Implementation ---

    /// <summary>
    /// The getter loads lazily; the first read may execute components.
    /// </summary>
    public object Value {
        get {
            EnsureValue();
            return _value;
        }
        set {
            // Before loading, the raw value is stored and LoadValue prepares it later; after
            // loading, it is prepared at once, so content type conversion and filters run exactly
            // once either way.
            if (!Flags.IsValueLoaded) {
                _value = value;
                return;
            }
            _value = PrepareValue(value);
        }
    }

    /// <summary>
    /// Components are executed only when some component supplies a component-level or node-level
    /// value; otherwise only the component list is loaded before the stored value is prepared.
    /// </summary>
    void LoadValue() {
        if (!CanLoad || Flags.IsValueLoaded) {
            return;
        }
        // IsValueLoading marks the window in which execution may itself assign Value.
        Flags.IsValueLoading = true;
        if (!Flags.IsComponentsExecuted) {
            EnsureComponents();
            if (Flags.IsComponentLevelValue || Flags.IsNodeLevelValue) {
                EnsureComponentsExecuted();
            }
        }
        _value = PrepareValue(_value);
        Flags.IsValueLoading = false;
        Flags.IsValueLoaded = true;
    }

    /// <summary>
    /// Converts through the value content type, applies Value-modifier filters to non-null results,
    /// and reduces any sequence with NullOneOrMany.
    /// </summary>
    private object PrepareValue(object value) {
        value = GenesyCore.LoadValue(value, _valueContentType.Value);
        if (value != null) {
            value = ApplyFilters(value, GenesyFilterModifier.Value);
        }
        // Strings are IEnumerable of char, so they are excluded to keep text as a single value.
        if (value is IEnumerable list && value is not string) {
            return list.NullOneOrMany();
        }
        return value;
    }

    void EnsureValue() {
        if (!Flags.IsValueLoaded) {
            LoadValue();
        }
    }

    #endregion

    #region --- IGenesyExpressionNode Implementation ---

    public Dictionary<string, GenesyElementNodeElement> Elements => _elements;

    /// <summary>
    /// Called by executing definition components and handles three cases. A property definition
    /// over an existing property updates it. An existing element node receives the definition as
    /// another component. Anything else creates a new node and registers it under the evaluated
    /// name.
    /// </summary>
    public INode AppendElement(GenesyDefine element, GenesyEnvironment environment) {
        GenesyElementNode childNode = null;
        if (_elements == null) {
            _elements = new Dictionary<string, GenesyElementNodeElement>();
        }

        GenesyElementNodeElement elementNode;
        // The name is evaluated against this node and the given environment, so one definition run
        // in different environments can produce different keys.
        var elementName = element.Identifier.Evaluate(this, environment);
        var elementExists = _elements.TryGetValue(elementName, out elementNode);

        if (element.IsProperty && elementExists && elementNode.IsPropertyNode) {
            AppendProperty(element, environment);
        } else {
            var append = true;
            if (elementExists) {
                if (elementNode.IsPropertyNode) {
                    // A property being replaced by an element is dropped from the children, and
                    // append stays true, so a new element node takes over its name in _elements.
                    _childNodes.Remove(elementNode.Node);
                } else if (elementNode.IsElementNode) {
                    var appendType = GenesyElementNodeComponentType.Primary;
                    childNode = elementNode.Node as GenesyElementNode;

                    // An override wipes the existing child and adds the definition as Main; Clear
                    // nulls _mainComponent, so LoadComponent adopts this component as the new main
                    // one.
                    if (element.IsOverride) {
                        childNode.Clear();
                        appendType = GenesyElementNodeComponentType.Main;
                    }

                    childNode.AppendComponent(element, environment, 0, 0, 0, -1, appendType, null);
                    append = false;
                }
            }

            if (append) {
                var appendAsChildNode = true;
                // Extensions become an instance copy of this node plus the extension component
                // flagged NoName, renamed to this node's name and kept only in _elements, never in
                // the children.
                if (element.IsExtension) {
                    childNode = CreateInstance();
                    childNode.AppendComponent(element, environment, 0, 0, 0, -1, GenesyElementNodeComponentType.Primary | GenesyElementNodeComponentType.NoName, null);
                    childNode._name = _name;
                    appendAsChildNode = false;
                } else {
                    // Outside a type document, global or local definitions not marked child are
                    // reachable through _elements and ResolveSingleNode but not through
                    // ChildNodes; inside a type document every element becomes a child.
                    if (!Flags.IsTypeDocument) {
                        if ((element.IsGlobal || element.IsLocal) && !element.IsChild) {
                            appendAsChildNode = false;
                        }
                    }
                    childNode = new GenesyElementNode(element, environment, this);
                }

                // Marks the created node as a constant, adopted type prototype that keeps this
                // node as parent.
                childNode.Flags.IsConstant = true;
                childNode.Flags.IsAdopted = true;
                childNode.Flags.IsTypePrototype = true;
                childNode.Flags.IsPreserveParent = true;

                if (appendAsChildNode) {
                    AppendChild(childNode, NodeParentDisposition.None);
                } else {
                    // Nodes kept out of the children still record which component produced them.
                    childNode.SetSourceComponent(_executingComponent);
                }

                elementNode = new GenesyElementNodeElement() { SourceNode = this, SourceComponent = _executingComponent, Environment = environment, Node = childNode };
                _elements[elementName] = elementNode;
                // During component execution the version is bumped once at the end of
                // ExecuteComponents instead of once for each element.
                if (Flags.IsTypeEnvironment && !Flags.IsComponentsExecuting) {
                    ResolverVersion++;
                }
            }

            // Each content node gets exactly one GenesyChildNodeCollector, and the list is
            // re-sorted after the add.
            if (childNode != null && childNode.Flags.IsContent) {
                if (_collectors == null) {
                    _collectors = new List<IGenesyCollector>();
                }
                if (!_collectors.OfType<GenesyChildNodeCollector>().Any(a => a.Node == childNode)) {
                    _collectors.Add(new GenesyChildNodeCollector(childNode));
                    _collectors.Sort(GenesyCollectorComparer.Instance);
                }
            }
        }

        ClearCache();
        // In the property branch this returns the previously registered entry's node, which is the
        // property that AppendProperty updated.
        return elementNode.Node;
    }

    /// <summary>
    /// A name looks up _elements, so it can find non-child global or local elements; without a
    /// name, all children are returned.
    /// </summary>
    public IEnumerable<INode> ChildNodes(string name, string[] types) {
        EnsureComponentsExecuted();
        IEnumerable<INode> result = Enumerable.Empty<INode>();

        if (!string.IsNullOrEmpty(name)) {
            if (_elements != null && _elements.TryGetValue(name, out var childElement)) {
                if (childElement.Node != null) {
                    result = SingleEnumerable.Create(childElement.Node);
                }
            }
        } else {
            if (_childNodes == null) {
                return Enumerable.Empty<INode>();
            }
            result = _childNodes;
        }

        if (types != null && types.Length > 0) {
            // Every listed type name has to be present; for example, types {"A","B"} match a node
            // of types A, B and C but not a node of type A alone.
            result = result.Where(a => a.Types().Select(b => b.Name).ContainsAll(types));
        }

        return result;
    }

    /// <summary>
    /// Own components execute first, so an external child is added after the children the
    /// components produce; during execution EnsureComponentsExecuted returns early because
    /// IsComponentsExecuting is set.
    /// </summary>
    public void AppendChild(INode node, NodeParentDisposition parentDisposition) {
        EnsureComponentsExecuted();

        _childNodes ??= new List<INode>();

        using (GenesyContext.Current.BeginBlock(this, GenesyContextBlockFlags.NewScope)) {
            // For distinct children a duplicate ends the call at once, before any filter runs and
            // without clearing the cache.
            if (Flags.IsChildrenDistinct && _childNodes.Contains(node, GenesyNodeEqualityComparer.Instance)) {
                return;
            }

            node = GenesyCore.EnsureInstance(node, this, parentDisposition);
            // Children filters may turn one appended node into several; each result is made an
            // instance under this node and records the executing component.
            foreach (var nodeFound in GenesyCore.ExtractNodes(ApplyFilters(node, GenesyFilterModifier.Children))) {
                // A duplicate among the filter outputs returns immediately, so the outputs after
                // it are not added.
                if (Flags.IsChildrenDistinct && _childNodes.Contains(nodeFound, GenesyNodeEqualityComparer.Instance)) {
                    return;
                }

                var newNodeFound = GenesyCore.EnsureInstance(nodeFound, this, parentDisposition);
                newNodeFound.SetSourceComponent(_executingComponent);
                _childNodes.Add(newNodeFound);
            }
        }
        ClearCache();
    }

    #endregion

    #region --- IGenesyComposite Implementation ---

    /// <summary>
    /// Returns the raw list without loading or sorting it.
    /// </summary>
    IEnumerable<INodeComponentInstance> ICompositeNode.Components() {
        return _components;
    }

    /// <summary>
    /// Returns 0 for an empty list; callers subtract 1, so for existing levels {0, 2} a new
    /// secondary component gets level -1.
    /// </summary>
    int GetMinComponentsLevel() {
        if (_components.Count == 0) return 0;
        return _components.Min(a => a.Level);
    }

    /// <summary>
    /// Returns the internal list itself rather than a copy, optionally loading it and sorting it
    /// with GenesyElementNodeComponentComparer first.
    /// </summary>
    public List<GenesyElementNodeComponent> Components(bool ensureLoaded, bool ensureSorted = false) {
        if (ensureLoaded) {
            EnsureComponents();
        }
        if (ensureSorted) {
            _components.Sort(GenesyElementNodeComponentComparer.Instance);
        }
        return _components;
    }

    public GenesyElementNodeComponent MainComponent => _mainComponent;

    /// <summary>
    /// Only GenesyContainer components are accepted through the interface; any other component
    /// throws NotSupportedException.
    /// </summary>
    public INodeComponentInstance AppendComponent(INodeComponent component, NodeComponentEnvironment environment) {
        if (component is GenesyContainer) {
            return AppendComponent(component, environment, GenesyElementNodeComponentType.Secondary);
        }
        throw new NotSupportedException();
    }

    public GenesyElementNodeComponent AppendComponent(INodeComponent component, NodeComponentEnvironment environment, GenesyElementNodeComponentType componentType) {
        return AppendComponent(component, environment, 0, GetMinComponentsLevel() - 1, 0, -1, componentType, null);
    }

    /// <summary>
    /// A GenesyDefine or GenesyOn that is already attached is rejected when it is Once or the type
    /// includes Self. It is also rejected when every existing copy has the same environment
    /// version, or when a copy with another version has equal parameters. A rejection returns null.
    /// </summary>
    public GenesyElementNodeComponent AppendComponent(INodeComponent component, NodeComponentEnvironment environment, int deep, int level, int sequence, int order, GenesyElementNodeComponentType componentType, INode sourceNode) {

        var element = component as GenesyDefine;
        if (component is GenesyDefine or GenesyOn) {
            var componentCheck = _components.Where(a => a.Component == component);
            if (componentCheck.Any()) {
                if (element?.IsOnce == true) {
                    return null;
                }

                if ((componentType & GenesyElementNodeComponentType.Self) != 0) {
                    return null;
                }

                var opEnv = environment as GenesyEnvironment;
                // Only copies whose environment version differs from the new one remain; if none
                // remain, the same definition in the same environment version is already present.
                componentCheck = componentCheck.Where(a => a.Environment is GenesyEnvironment && !(((GenesyEnvironment)a.Environment).Version == opEnv.Version));
                if (!componentCheck.Any()) {
                    return null;
                }

                if (componentCheck.Any(a => a.Environment is GenesyEnvironment && ((GenesyEnvironment)a.Environment).EqualParameters(opEnv))) {
                    return null;
                }
            }
        }

        // NoInherit definitions survive one level of inheritance only; LoadInheritComponents
        // computes levels as the parent level plus the component level plus 1, so anything at
        // level 2 or deeper is dropped.
        if (element?.IsNoInherit == true && level > 1 && (componentType & GenesyElementNodeComponentType.Inherit) != 0) {
            return null;
        }

        // A null source node means the component originates from this node.
        sourceNode ??= this;

        // An order of -1 means append order, so the current count becomes the order, e.g. 3 for a
        // list of three.
        GenesyElementNodeComponent componentInstance = new GenesyElementNodeComponent {
            Component = component,
            Environment = environment,
            Container = this,
            Level = level,
            Deep = deep,
            Sequence = sequence,
            Order = order == -1 ? _components.Count : order,
            Priority = component.Priority,
            SourceNode = sourceNode
        };
        componentInstance.Flags.Type = componentType;

        // The test looks at the parent of the source node, which for copied components can differ
        // from this node's parent.
        if (sourceNode.Parent is GenesyElementNode parentNode && parentNode.Flags.IsTypeEnvironment) {
            // Container priority 1 -> Change after elements has been resolved
            componentInstance.ContainerPriority = 1;
        }

        _components.Add(componentInstance);
        // Definition side effects such as name, types, flags and content types apply immediately,
        // before any re-sorting.
        LoadComponent(componentInstance);

        var clearCache = true;
        // After a finished execution the list is re-sorted. If the new component sorts last, only
        // the loaded and executed flags are reset: already executed components keep IsExecuted, so
        // the next execution runs only the new one and the existing tables stay. In every other
        // case a full Unload clears the tables and rebuilds them.
        if (Flags.IsComponentsExecuted && !Flags.IsComponentsLoading && !Flags.IsComponentsExecuting) {
            _components.Sort(GenesyElementNodeComponentComparer.Instance);

            if (componentInstance == _components.Last() && !Flags.IsTypeDocument) {
                Flags.IsComponentsExecuted = false;
                Flags.IsComponentsLoaded = false;
                Flags.IsValueLoaded = false;
                clearCache = false;
            }
        }

        if (clearCache) {
            Unload(GenesyElementNodeUnloadReason.NewComponet);
        } else {
            ClearCache();
        }

        return componentInstance;
    }

    /// <summary>
    /// Applies a component's side effects to the node and runs for every component as it is
    /// appended.
    /// </summary>
    void LoadComponent(GenesyElementNodeComponent componentInstance) {
        var docComponent = componentInstance.Component as GenesyDefine;
        var componentEnvironment = componentInstance.Environment as GenesyEnvironment;

        if (docComponent != null) {

            string componentName = docComponent.Identifier.Evaluate(this, componentEnvironment);

            // The first Main component wins; later Main components only become main after Clear.
            if (_mainComponent == null && (componentInstance.Flags.Type & GenesyElementNodeComponentType.Main) != 0) {
                _mainComponent = componentInstance;
            }
            // Only a top-level own definition (deep 0, level 0) names an unnamed node, and NoName
            // components are skipped.
            if (componentInstance.Deep == 0 && componentInstance.Level == 0 && string.IsNullOrEmpty(_name) && !componentInstance.Flags.IsNoName) {
                _name = componentName;
            }

            // A definition naming a type already recorded at another level adopts that level, so a
            // type reached through several paths keeps its first level; AddType is only called
            // after the Any check, so SingleOrDefault sees at most one match.
            if (componentName != _name) {
                var type = _types.Where(a => a.Name == componentName).SingleOrDefault();
                if (type != null && type.Level != componentInstance.Level) {
                    componentInstance.Level = type.Level;
                }
            }

            if (docComponent.IsSelfImplicit) {
                if (!_types.Any(a => a.Name == componentName)) {
                    AddType(componentName, componentInstance.Level);
                }
            }
            if (docComponent.IsNoAdoptChildren) {
                Flags.IsPreserveChildrenParent = true;
            }
            if (docComponent.IsNoAdoptSelf) {
                Flags.IsPreserveParent = true;
            }
            if (docComponent.IsChildrenDistinct) {
                Flags.IsChildrenDistinct = true;
            }

            if (docComponent.IsContent) {
                Flags.IsContent = true;
            }

            // InstanceOnly applies only when the definition is the node's own, not an inherited
            // type.
            if (componentName == _name && docComponent.IsInstanceOnly) {
                Flags.IsInstanceOnly = true;
            }

            // _executingComponent is null when this runs during loading rather than execution, so
            // the recorded component can be null.
            if (docComponent.ContentType != null) {
                if ((docComponent.ContentTarget & GenesyDefineContentTarget.Children) != 0) {
                    _childrenContentType = new GenesyComponentValue<GenesyReference> {
                        Component = _executingComponent,
                        Environment = componentEnvironment,
                        Value = docComponent.ContentType
                    };
                }
                if ((docComponent.ContentTarget & GenesyDefineContentTarget.Value) != 0) {
                    _valueContentType = new GenesyComponentValue<GenesyReference> {
                        Component = _executingComponent,
                        Environment = componentEnvironment,
                        Value = docComponent.ContentType
                    };
                }
            }

            // Missing default arguments are evaluated and added to the component's environment
            // object itself, so they become visible to every user of that environment.
            if (docComponent.FormalArguments != null) {
                foreach (var defaultArgument in docComponent.FormalArguments.Where(a => a.DefaultValue != null)) {
                    if (componentEnvironment.Parameters == null || !componentEnvironment.Parameters.Any(a => a.Name == defaultArgument.Name)) {
                        componentEnvironment.AddParameter(defaultArgument, defaultArgument.DefaultValue.Evaluate());
                    }
                }
            }
        }

        // These flags decide whether LoadValue has to execute components before reading _value.
        if (componentInstance.Component is IGenesyNodeValueProvider componentValue) {
            switch (componentValue.ValueType) {
                case GenesyNodeValueType.Componet: Flags.IsComponentLevelValue = true; break;
                case GenesyNodeValueType.Node: Flags.IsNodeLevelValue = true; break;
            }
        }

        // Nodes without conditional components never re-check availability in
        // EnsureComponentsExecuted.
        if (componentInstance.Component is IGenesyConditionalElement ce && ce.ConditionType != GenesyElementConditionType.None) {
            Flags.HasConditionalComponents = true;
        }

        // A document component marks the node as loaded and executed at once and as a type
        // document, so loading, execution and Unload all return early; its name becomes the
        // document's file name.
        var docNode = componentInstance.Component as GenesyDocument;
        if (docNode != null) {
            Flags.IsComponentsExecuted = true;
            Flags.IsComponentsLoaded = true;
            Flags.IsTypeDocument = true;
            _name = Path.GetFileName(docNode.FileName);
        }
    }

    /// <summary>
    /// The same element with equal environment parameters is registered once; the Order value
    /// records the registration sequence.
    /// </summary>
    public void AppendDynamicComponent(GenesyOn element, GenesyEnvironment environment) {
        if (_dynamicComponents == null) {
            _dynamicComponents = new List<GenesyElementNodeDynamicComponent>();
        } else if (_dynamicComponents.Any(a => a.Element == element && a.Environment.EqualParameters(environment))) {
            return;
        }
        _dynamicComponents.Add(new GenesyElementNodeDynamicComponent {
            Element = element,
            Environment = environment,
            SourceNode = this,
            SourceComponent = _executingComponent,
            Order = _dynamicComponents.Count
        });
        ClearCache();
    }

    /// <summary>
    /// Removes the instance and, through recursion, every component whose SourceComponent points
    /// back to it, such as components added by LoadInheritComponents. No cache clearing or unload
    /// happens here.
    /// </summary>
    public void RemoveComponent(GenesyElementNodeComponent component) {
        for (var i = _components.Count - 1; i >= 0; i--) {
            if (_components[i] == component) {
                _components.RemoveAt(i);
            } else if (_components[i].SourceComponent == component) {
                RemoveComponent(_components[i]);
            }
        }
    }

    /// <summary>
    /// An executed node first checks whether conditional components changed availability and
    /// unloads if so; then it executes when not executed.
    /// </summary>
    internal void EnsureComponentsExecuted() {
        if (Flags.IsComponentsExecuted) {
            if (CheckComponentsAvailabilityChanged()) {
                Unload(GenesyElementNodeUnloadReason.AvailabilityChanged);
            }
        }
        if (!Flags.IsComponentsExecuted) {
            ExecuteComponents();
        }
    }

    internal void EnsureComponents() {
        if (!Flags.IsComponentsLoaded) {
            LoadComponents();
        }
    }

    /// <summary>
    /// Runs at most once between ClearCache calls because of IsComponentsChecked. It reports a
    /// change when a pending component became available or an executed one stopped being available.
    /// IsComponentsChecking stops re-entry when IsAvailable reads this node.
    /// </summary>
    private bool CheckComponentsAvailabilityChanged() {
        if (Flags.IsComponentsChecking || Flags.IsComponentsChecked) {
            return false;
        }
        if (Flags.HasConditionalComponents) {
            var changed = false;
            Flags.IsComponentsChecking = true;
            foreach (var c in _components) {
                var result = c.IsAvailable();
                if ((c.Flags.IsPending && result) || (c.Flags.IsExecuted && !result)) {
                    changed = true;
                    break;
                }
            }
            Flags.IsComponentsChecking = false;
            Flags.IsComponentsChecked = true;
            return changed;
        }
        return false;
    }

    void ExecuteComponents() {
        // Instance-only nodes that are not valid instances never execute, and re-entry during
        // execution returns immediately.
        if (!CanLoad || _components.Count == 0 || (Flags.IsInstanceOnly && !Flags.IsValidInstance) || Flags.IsComponentsExecuting || Flags.IsComponentsExecuted) {
            return;
        }

        Flags.IsComponentsExecuting = true;

        // Each node is counted in the statistics once; a node with a source node is reported as an
        // instance.
        if (!Flags.IsInstanceRegistered) {
            // Register new node ('Exclude instance' if source node exists) 
            GenesyContext.Current.Stats.NewNode(this, InstanceSourceNode != null);
            Flags.IsInstanceRegistered = true;
        }

        GenesyContext.Current.Stats.BeginExecute(null, this);
        EnsureComponents();
        // The loop reads Count each pass, so components appended during execution that sort after
        // the current index also run in this pass.
        _components.Sort(GenesyElementNodeComponentComparer.Instance);
        for (var i = 0; i < _components.Count; i++) {
            GenesyElementNodeComponent component = _components[i];

            if (!component.Flags.IsExecuted && !component.Flags.IsExecuting) {
                component.Flags.IsExecuting = true;
                // Unavailable components stay pending and are not marked executed, so a later
                // availability check can unload the node and run them.
                if (!ExecuteComponent(_components[i])) {
                    component.Flags.IsPending = true;
                } else {
                    component.Flags.IsPending = false;
                    component.Flags.IsExecuted = true;
                }
                component.Flags.IsExecuting = false;
            }
        }

        GenesyContext.Current.Stats.EndExecute(this);
        Flags.IsComponentsExecuting = false;
        Flags.IsComponentsExecuted = true;

        // Type environments announce their new elements and functions once per execution.
        if (Flags.IsTypeEnvironment) {
            ResolverVersion++;
        }
    }

    /// <summary>
    /// Repeats inheritance and self-type expansion until a pass adds no component. For example, A
    /// inheriting B, whose component inherits C, needs a second pass to pick up C's components, and
    /// a third pass that adds nothing ends the loop.
    /// </summary>
    void LoadComponents() {
        if (!CanLoad || _components.Count == 0 || Flags.IsComponentsLoading || Flags.IsComponentsLoaded) {
            return;
        }

        Flags.IsComponentsLoading = true;

        var lastLoadCount = -1;
        while (lastLoadCount != _components.Count) {
            lastLoadCount = _components.Count;
            for (var i = 0; i < _components.Count; i++) {
                LoadInheritComponents(_components[i]);
            }
            for (var i = 0; i < _types.Count; i++) {
                LoadSelfComponents(_types[i]);
            }
        }

        // Dynamic components are attached once after the fixpoint and are not expanded further.
        LoadDynamicComponents();

        _types.Sort((a, b) => a.Level.CompareTo(b.Level));
        _components.Sort(GenesyElementNodeComponentComparer.Instance);

        Flags.IsComponentsLoading = false;
        Flags.IsComponentsLoaded = true;

        // Records the global version of each type and the global counters so IsCacheValid can
        // detect later changes.
        foreach (var type in _types) {
            type.Version = GenesyContext.Current.GlobalResolutionContext.GetVersion(type.Name);
        }
        _loadedGlobalResolverVersion = GenesyContext.Current.GlobalResolutionContext.ResolverVersion;
        _loadedGlobalCacheVersion = GenesyContext.Current.CacheVersion;
        _loadedContext = GenesyContext.Current;
    }

    /// <summary>
    /// Walks all ancestors from the parent up; deep is 0 at the parent and grows by one for each
    /// step. The level is computed once, one below the lowest level before any dynamic component is
    /// added.
    /// </summary>
    void LoadDynamicComponents() {
        INode node = _parent;
        var deep = 0;
        var level = GetMinComponentsLevel() - 1;
        while (node != null) {
            if (node is GenesyElementNode element) {
                if (element._dynamicComponents != null) {
                    // Global handlers apply to every descendant; other handlers only apply when
                    // this node lies in the ancestor's local context.
                    foreach (var dynComponent in element._dynamicComponents.Where(a => a.Element.IsGlobal || element.IsLocalContext(this))) {
                        using (GenesyContext.Current.BeginBlock(this, dynComponent.Element, PrepareEnvironment(dynComponent.Environment), GenesyContextBlockFlags.NewScope)) {
                            // A match result other than -1 means the handler's target query
                            // matches this node.
                            if (GenesyNodeQuery.Match(this, dynComponent.Element.Target) != -1) {
                                AppendComponent(dynComponent.Element, dynComponent.Environment, deep, level, 0, -1, GenesyElementNodeComponentType.Dynamic, null);
                            }
                        }
                    }
                }
            }
            node = node.Parent;
            deep++;
        }
    }

    /// <summary>
    /// Copies the components of every other node found under the type name into this node as Self
    /// components. The Self flag makes AppendComponent reject already attached definitions
    /// outright. IsSelfLoading prevents a type from being expanded while it is already being
    /// expanded.
    /// </summary>
    void LoadSelfComponents(GenesyNodeType type) {
        if (!CanLoad || type.Flags.IsSelfLoaded || type.Flags.IsNoSelf || type.Flags.IsSelfLoading) {
            return;
        }
        type.Flags.IsSelfLoading = true;
        using (GenesyContext.Current.BeginBlock(this, GenesyContextBlockFlags.NewScope)) {
            // Names resolve from the parent's context, so this node's own elements do not shadow
            // the type it is looking for.
            GenesyContext.Current.ActiveResolutionContext = ParentResolutionContext;
            // This node is excluded, so its own components are not copied back into itself.
            foreach (var node in GenesyCore.ResolveNodes(type.Name, null, GenesyResolveFlags.Optional).OfType<GenesyElementNode>().Where(a => a != this)) {
                var deepDiff = GenesyCore.NodeDeepDifference(this, node);
                foreach (var nodeComponent in node.Components(true)) {
                    // Extensions are skipped because they belong to the node that declared them.
                    if (!(nodeComponent.Component is GenesyDefine d && d.IsExtension)) {
                        AppendComponent(nodeComponent.Component, nodeComponent.Environment, deepDiff, nodeComponent.Level, nodeComponent.Sequence, nodeComponent.Order, GenesyElementNodeComponentType.Self, nodeComponent.SourceNode);
                    }
                }
            }
        }
        type.Flags.IsSelfLoading = false;
        type.Flags.IsSelfLoaded = true;
    }

    /// <summary>
    /// For each inherited type, resolves its nodes and copies their fully loaded components as
    /// Inherit components, linked back to the inheriting component.
    /// </summary>
    void LoadInheritComponents(GenesyElementNodeComponent componentInstance) {
        if (componentInstance.Component is IGenesyIneheritableElement de && !componentInstance.Flags.IsInheritLoaded) {
            var inheritTypes = de.GetInheritTypes();
            if (inheritTypes is { Length: > 0 }) {
                using (GenesyContext.Current.BeginBlock(this, (GenesyElement)componentInstance.Component, PrepareEnvironment((GenesyEnvironment)componentInstance.Environment), GenesyContextBlockFlags.NewScope)) {
                    GenesyContext.Current.ActiveResolutionContext = ParentResolutionContext;
                    for (var i = 0; i < inheritTypes.Length; i++) {
                        var inheritNodes = inheritTypes[i].ResolveNodes(GenesyResolveFlags.None);
                        foreach (var node in inheritNodes.OfType<GenesyElementNode>()) {
                            foreach (var nodeComponent in node.Components(true)) {
                                // Top-level components of the i-th base type get sequence i, so
                                // several base types keep their declaration order; deeper
                                // components keep their own sequence.
                                var seq = nodeComponent.Level == 0 ? i : nodeComponent.Sequence;
                                // Level is the inheriting component's level plus the base
                                // component's level plus 1; for example, a level 0 component
                                // inheriting a base whose component is at level 1 gives level 2.
                                // Orders add up the same way.
                                var r = AppendComponent(nodeComponent.Component, nodeComponent.Environment, nodeComponent.Deep, componentInstance.Level + nodeComponent.Level + 1, seq, componentInstance.Order + nodeComponent.Order, GenesyElementNodeComponentType.Inherit, nodeComponent.SourceNode);
                                if (r != null) {
                                    // The base node already expanded its own inheritance through
                                    // Components(true), so the copies are not expanded again.
                                    r.Flags.IsInheritLoaded = true;
                                    r.SourceComponent = componentInstance;
                                }
                            }
                        }
                    }
                }
            }
        }
        // Marked even for components with nothing to inherit, so each component is visited once
        // per load.
        componentInstance.Flags.IsInheritLoaded = true;
    }

    /// <summary>
    /// Runs a component with an output listener built from the children content type and a new
    /// scope.
    /// </summary>
    public bool ExecuteComponent(GenesyElementNodeComponent componentInstance) {
        return ExecuteComponent(componentInstance, this, GenesyCore.CreateOutputListener(this, _childrenContentType.Value, _childrenContentType.Environment, null, GenesyOutputReason.None), GenesyContextBlockFlags.NewScope);
    }

    /// <summary>
    /// Returns false without running anything when the component is unavailable. Otherwise it runs
    /// the component in a context block that carries the output listener, this value and an
    /// environment with the global parameters layered on.
    /// </summary>
    public bool ExecuteComponent(GenesyElementNodeComponent componentInstance, INode componentNode, IGenesyOutputListener outputListener, GenesyContextBlockFlags flags) {
        if (!componentInstance.IsAvailable()) {
            return false;
        }
        _executingComponent = componentInstance;
        var componentEnv = PrepareEnvironment((GenesyEnvironment)componentInstance.Environment);
        using (GenesyContext.Current.BeginBlock(this, (GenesyElement)componentInstance.Component, componentEnv, flags)) {
            GenesyContext.Current.OutputListener = outputListener;
            GenesyContext.Current.ThisValue = componentNode;
            componentInstance.Component.Execute(this, componentEnv);
        }
        // Reset to null after every run, so Append calls made outside execution record no source
        // component.
        _executingComponent = null;
        return true;
    }

    /// <summary>
    /// Marks loading as finished and every self and inherit expansion as done, so EnsureComponents
    /// skips LoadComponents until an Unload clears these flags.
    /// </summary>
    void SetComponentsLoaded() {
        Flags.IsComponentsLoaded = true;
        foreach (var type in _types) {
            type.Flags.IsSelfLoaded = true;
        }
        foreach (var component in _components) {
            component.Flags.IsInheritLoaded = true;
        }
    }

    /// <summary>
    /// External nodes go into a lazily created static resolver. An existing resolution context
    /// receives it at once; otherwise the ResolutionContext getter includes it when it builds the
    /// context.
    /// </summary>
    public void AppendExternalNode(INode node) {
        if (_externalLocalResolver == null) {
            _externalLocalResolver = new GenesyStaticNodeResolver();
            if (_resolutionContext != null) {
                _resolutionContext.Add(_externalLocalResolver);
            }
        }
        if (node is GenesyElementNode elementNode) {
            // Ensure components loaded
            elementNode.EnsureComponents();
            // Prevent cyclyc call 'EnsureComponents' by other nodes 
            elementNode.Flags.IsNoValidateCache = true;
        }
        _externalLocalResolver.Add(node);
        ClearCache();
    }

    #endregion

    #region --- IGenesyResolutionContextProvider ---

    /// <summary>
    /// Falls back to the global context when there is no parent or the parent offers none.
    /// </summary>
    public GenesyResolutionContext ParentResolutionContext {
        get {
            GenesyResolutionContext result = null;
            if (_parent != null) {
                result = _parent.GetResolutionContext();
            }
            return result ?? GenesyContext.Current.GlobalResolutionContext;
        }
    }

    /// <summary>
    /// Built once and cached with resolvers added in the order parent context, this node, external
    /// resolver; Unload only clears its cache and does not rebuild it.
    /// </summary>
    public GenesyResolutionContext ResolutionContext {
        get {
            if (_resolutionContext == null) {
                _resolutionContext = new GenesySimpleResolutionContext(GenesyResolverFlags.AllowCache);
                if (ParentResolutionContext != null && ParentResolutionContext != _resolutionContext) {
                    _resolutionContext.Resolvers.Add(ParentResolutionContext);
                }
                _resolutionContext.Resolvers.Add(this);
                if (_externalLocalResolver != null) {
                    _resolutionContext.Resolvers.Add(_externalLocalResolver);
                }
            }
            return _resolutionContext;
        }
    }

    /// <summary>
    /// The private setter fires ResolverVersionChanged only when the value actually changes.
    /// </summary>
    public int ResolverVersion {
        get => _resolverVersion;
        private set {
            if (_resolverVersion == value) return;
            _resolverVersion = value;
            OnResolverVersionChanged(null);
        }
    }

    public event EventHandler ResolverVersionChanged;

    #endregion

    #region --- INodeResolver Implementation ---

    /// <summary>
    /// Wraps ResolveSingleNode into an empty or single-item sequence.
    /// </summary>
    public IEnumerable<INode> ResolveNodes(string name, INode contextNode) {
        var result = ResolveSingleNode(name, contextNode);
        if (result == null) {
            return Enumerable.Empty<INode>();
        }
        return SingleEnumerable.Create(result);
    }

    /// <summary>
    /// Element nodes are visible when their main definition is global, or local with contextNode
    /// inside this node's local context. Nodes of other kinds, such as properties, are returned
    /// unconditionally. Element nodes whose main component is not a definition are not returned.
    /// </summary>
    public INode ResolveSingleNode(string name, INode contextNode) {
        EnsureComponentsExecuted();
        if (_elements != null && _elements.TryGetValue(name, out var elementNode)) {
            if (elementNode.Node is GenesyElementNode resolvedElementNode) {
                if (resolvedElementNode.MainComponent.Component is GenesyDefine define && (define.IsGlobal || (define.IsLocal && this.IsLocalContext(contextNode)))) {
                    return resolvedElementNode;
                }
            } else {
                return elementNode.Node;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns null while components are loading, so resolver enumeration cannot restart loading.
    /// IsResolverNamesUpdating makes IsCacheValid skip its cross-check while execution runs.
    /// </summary>
    IEnumerable<string> INodeResolver.EnumResolverNames() {
        if (Flags.IsComponentsLoading) {
            return null;
        }
        Flags.IsResolverNamesUpdating = true;
        EnsureComponentsExecuted();
        Flags.IsResolverNamesUpdating = false;
        if (_elements == null) {
            return Enumerable.Empty<string>();
        }
        return _elements.Keys;
    }

    #endregion

    #region --- IGenesyTransformProvider Implementation ---

    /// <summary>
    /// Asks GenesyCore.TryCast in test mode whether this node can be transformed to the simple type
    /// named targetType.
    /// </summary>
    public bool CanTransform(string targetType) {
        return GenesyCore.TryCast(this, this, new GenesySimpleReference(GenesyReferenceType.SimpleType, new GenesyIdentifier() { Static = targetType }, null), null, null, GenesyCastMode.Transform | GenesyCastMode.Test, this, null, out _);
    }

    /// <summary>
    /// Same cast without test mode; the resulting output container's nodes are returned.
    /// </summary>
    public IEnumerable<INode> Transform(string targetType) {
        GenesyCore.TryCast(this, this, new GenesySimpleReference(GenesyReferenceType.SimpleType, new GenesyIdentifier() { Static = targetType }, null), null, null, GenesyCastMode.Transform, this, null, out var result);
        return result.Nodes();
    }

    /// <summary>
    /// Executes components first because transforms are registered during execution.
    /// </summary>
    public IEnumerable<GenesyElementNodeTransform> Transforms() {
        EnsureComponentsExecuted();
        if (_localTransforms == null) {
            return Enumerable.Empty<GenesyElementNodeTransform>();
        }
        return _localTransforms;
    }

    #endregion

    #region --- IGenesyTransformCache Implementation ---

    /// <summary>
    /// Only results whose source is this node are stored; a null name becomes empty, so a target
    /// type printing as "Text" gives the key "Text_".
    /// </summary>
    public void WriteTransformCache(INode sourceNode, GenesyReference targetType, string transformName, GenesyOutputContainer result) {
        if (sourceNode != this) return;

        if (_transformCache == null) {
            _transformCache = new Dictionary<string, GenesyOutputContainer>();
        }
        if (transformName == null) {
            transformName = "";
        }
        var key = $"{targetType}_{transformName}";
        _transformCache[key] = result;
    }

    /// <summary>
    /// Uses the same key rule as WriteTransformCache and counts each hit in the context statistics.
    /// </summary>
    public GenesyOutputContainer ReadTransformCache(INode sourceNode, GenesyReference targetType, string transformName) {
        if (sourceNode != this) {
            return null;
        }
        if (transformName == null) {
            transformName = "";
        }
        var key = $"{targetType}_{transformName}";
        if (_transformCache != null && _transformCache.TryGetValue(key, out var transformResult)) {
            GenesyContext.Current.Stats.TransformCacheHint++;
            return transformResult;
        }
        return null;
    }

    /// <summary>
    /// The same transform element with equal environment parameters is added only once.
    /// </summary>
    public void AppendTransform(GenesyTransform element, GenesyEnvironment environment) {
        if (_localTransforms == null) {
            _localTransforms = new List<GenesyElementNodeTransform>();
        } else if (_localTransforms.Any(a => a.Element == element && a.Environment.EqualParameters(environment))) {
            return;
        }
        _localTransforms.Add(new GenesyElementNodeTransform() { Element = element, Environment = environment, SourceNode = this, SourceComponent = _executingComponent, Order = _localTransforms.Count });
        ClearCache();
    }

    #endregion

    #region --- INodeCache Implementation ---

    /// <summary>
    /// Cross-checks only when the current context differs from the one used for loading, or a
    /// global version counter moved. The node then becomes invalid if any type's current global
    /// version differs from the recorded one, with -1 meaning unknown and ignored. For example, a
    /// type recorded at version 3 and now at 4 makes the result false.
    /// </summary>
    public bool IsCacheValid() {
        var result = true;
        if ((Flags.IsComponentsLoaded && _loadedContext != GenesyContext.Current) || ((_loadedGlobalCacheVersion != GenesyContext.Current.CacheVersion && GenesyContext.Current.IsCacheEnabled) || _loadedGlobalResolverVersion != GenesyContext.Current.GlobalResolutionContext.ResolverVersion)) {
            // Cross-check
            if (!Flags.IsResolverNamesUpdating && !Flags.IsNoValidateCache) {
                // The context has changed.
                foreach (var type in _types) {
                    var typeVersion = GenesyContext.Current.GlobalResolutionContext.GetVersion(type.Name);
                    if (typeVersion != -1 && typeVersion != type.Version) {
                        result = false;
                        break;
                    }
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Drops derived caches only; elements, children and functions stay. Aliases are marked
    /// unloaded so they re-evaluate, and availability may be checked again.
    /// </summary>
    public void ClearCache() {
        if (_transformCache != null) {
            _transformCache.Clear();
        }
        if (_collectCache != null) {
            _collectCache.Clear();
        }
        if (_localFunctions != null) {
            foreach (var fun in _localFunctions.Values.OfType<GenesyElementNodeAlias>()) {
                fun.IsLoaded = false;
            }
        }
        Flags.IsComponentsChecked = false;
    }

    #endregion

    /// <summary>
    /// With arguments, executes a parameter-bound instance instead. Without, it runs every loaded
    /// component with no output listener, skipping unavailable ones, and always returns null.
    /// IsExecuting makes CanLoad false, so nested loads are blocked during the run.
    /// </summary>
    public object Execute(params object[] arguments) {
        if (arguments != null && arguments.Length > 0) {
            return CreateInstance(arguments).Execute();
        }
        EnsureComponents();
        Flags.IsExecuting = true;
        try {
            for (var i = 0; i < _components.Count; i++) {
                ExecuteComponent(_components[i], this, null, GenesyContextBlockFlags.NewScope);
            }
        } finally {
            Flags.IsExecuting = false;
        }
        return null;
    }

    public INode InstanceSourceNode => _instanceSourceNode;

    /// <summary>
    /// Copies the node with all its loaded components and no argument binding.
    /// </summary>
    public GenesyElementNode CreateInstance() {
        return CreateInstance(null);
    }

    /// <summary>
    /// Walks the loaded, sorted components from last to first. The first parametric component with
    /// formal arguments gets the arguments bound into a new environment. After that, only
    /// parametric components at that same level are bound, and every other component is copied
    /// unchanged.
    /// </summary>
    public GenesyElementNode CreateInstance(object[] arguments) {
        GenesyElementNode newInstance = new GenesyElementNode();
        if (arguments == null) {
            newInstance.SetSourceNode(this);
        } else {
            EnsureComponents();
            newInstance._parent = _parent;
            newInstance._instanceSourceNode = this;
            if (Flags.IsValidInstance) {
                newInstance.Flags.IsValidInstance = true;
            }

            var replaceComponentLevel = -1;
            // Get base components
            for (var i = _components.Count - 1; i >= 0; i--) {
                GenesyElementNodeComponent c = _components[i];
                GenesyElementNodeComponent nc = null;
                var appended = false;
                using (GenesyContext.Current.BeginBlock(this, (GenesyElement)c.Component, PrepareEnvironment((GenesyEnvironment)c.Environment), GenesyContextBlockFlags.NewScope)) {
                    var pc = c.Component as IGenesyParametricElement;
                    // For example, if binding first happens at level 1, other level 1 parametric
                    // components are bound too, while components at levels 0 and 2 keep their
                    // original environments.
                    if (replaceComponentLevel == -1 || replaceComponentLevel == c.Level) {
                        if (pc != null) {
                            var declaredArguments = pc.GetFormalArguments() ?? Enumerable.Empty<GenesyFormalArgument>();
                            GenesyFormalArgument[] formalArguments = [.. declaredArguments];
                            if (formalArguments is { Length: > 0 }) {
                                List<GenesyParameter> parameters = [];
                                GenesyEnvironment parentEnvironment = c.Environment as GenesyEnvironment;
                                GenesyCore.LoadArguments(formalArguments, arguments, parameters);
                                // Parameters marked global become node-wide through
                                // AppendParameter and reach every component environment via
                                // PrepareEnvironment.
                                foreach (GenesyParameter p in parameters.Where(a => a.IsGlobal)) {
                                    newInstance.AppendParameter(p);
                                }
                                // Binding arguments makes the instance valid, which allows
                                // instance-only nodes to execute.
                                newInstance.Flags.IsValidInstance = true;
                                nc = newInstance.AppendComponent(c.Component, new GenesyEnvironment(parentEnvironment, parameters), c.Deep, c.Level, c.Sequence, c.Order, c.Flags.Type, c.SourceNode);
                                replaceComponentLevel = c.Level;
                                appended = true;
                            }
                        }
                    }

                    if (!appended) {
                        nc = newInstance.AppendComponent(c.Component, c.Environment, c.Deep, c.Level, c.Sequence, c.Order, c.Flags.Type, c.SourceNode);
                    }
                    // Instance-only components have inheritance expanded again in the new
                    // instance, so inherited components see its bound environment.
                    if (nc != null && pc is { IsInstanceOnly: true }) {
                        nc.Flags.IsInheritLoaded = false;
                    }
                }
            }
        }
        return newInstance;
    }

    /// <summary>
    /// Null argument values produce a plain copy.
    /// </summary>
    INode IInstanciableNode.CreateInstance(IEnumerable<object> argumentsValues) {
        return CreateInstance(argumentsValues?.ToArray());
    }

    /// <summary>
    /// A filter element is registered once regardless of environment.
    /// </summary>
    public void AppendFilter(GenesyFilter element, GenesyEnvironment environment) {
        if (_localFilters == null) {
            _localFilters = [];
        } else if (_localFilters.Any(a => a.Element == element)) {
            return;
        }
        _localFilters.Add(new GenesyElementNodeFilter() { Element = element, SourceNode = this, Environment = environment, SourceComponent = _executingComponent, Order = _localFilters.Count });
        ClearCache();
    }

    /// <summary>
    /// Returns null when no filter was ever appended.
    /// </summary>
    public IEnumerable<GenesyElementNodeFilter> Filters() {
        return _localFilters;
    }

    /// <summary>
    /// Applies filter number filterIndex to one node and chains the remaining filters. A node that
    /// does not match the filter's child target passes on unchanged. A matching node runs the
    /// filter with "in" bound to it, and each output continues to the next filter or is collected
    /// at the last one.
    /// </summary>
    void ApplyFilters(INode node, GenesyElementNodeFilter[] targetFilters, int filterIndex, HashSet<INode> foundNodes, List<INode> result) {
        var filter = targetFilters[filterIndex];
        if (GenesyNodeQuery.Match(node, filter.Element.TargetChild) != -1) {
            using (GenesyContext.Current.BeginBlock(this, filter.Element, PrepareEnvironment(filter.Environment), GenesyContextBlockFlags.NewScope)) {
                GenesyContext.Current.OutputListener = GenesyCore.CreateOutputListener(null, null, null, null, GenesyOutputReason.None);
                GenesyContext.Current.OutputListener.OutputReason = GenesyOutputReason.Filter;
                GenesyContext.Current.SetParameterValue("in", null, node, GenesyParameterFlags.ReadOnly, GenesyParameterCreation.CreateAlways);

                var response = filter.Element.Execute(GenesyExecuteRequest.None);
                foreach (var o in GenesyContext.Current.OutputListener.Container.Nodes()) {
                    var hasValue = foundNodes.Contains(o);
                    // Distinct filters skip outputs already produced anywhere in this filtering
                    // run.
                    if (filter.Element.IsDistinct && hasValue) {
                        continue;
                    }

                    if (!hasValue) {
                        foundNodes.Add(o);
                    }

                    // Outputs equal to the input, and all outputs of non-recursive filters,
                    // continue down the chain, but a Break response stops chaining before the last
                    // filter. New outputs of recursive filters restart the chain from the first
                    // filter.
                    if (node == o || !filter.Element.IsRecursive) {
                        if (filterIndex == targetFilters.Length - 1) {
                            result.Add(o);
                        } else if (response != GenesyExecutionResult.Break) {
                            ApplyFilters(o, targetFilters, filterIndex + 1, foundNodes, result);
                        }
                    } else {
                        if (!hasValue) {
                            ApplyFilters(o, targetFilters, 0, foundNodes, result);
                        }
                    }
                }
            }
        } else if (filterIndex == targetFilters.Length - 1) {
            result.Add(node);
        } else {
            ApplyFilters(node, targetFilters, filterIndex + 1, foundNodes, result);
        }
    }

    /// <summary>
    /// Uses only unnamed filters whose modifiers include filterMode, ordered by priority; with
    /// none, the object is returned untouched. One foundNodes set is shared across all input nodes,
    /// so distinct filters also remove repeats between different inputs.
    /// </summary>
    object ApplyFilters(object obj, GenesyFilterModifier filterMode) {
        EnsureComponentsExecuted();
        var filters = Filters();

        var targetFilters = filters?.Where(a => (a.Element.Modifiers & filterMode) != 0 && a.Element.Identifier == null).OrderBy(a => a.Element.Priority).ToArray();
        if (targetFilters == null || targetFilters.Length == 0) {
            return obj;
        }

        List<INode> result = [];
        HashSet<INode> foundNodes = new(GenesyNodeEqualityComparer.Instance);
        foreach (var node in GenesyCore.ExtractNodes(obj)) {
            ApplyFilters(node, targetFilters, 0, foundNodes, result);
        }

        return result.NullOneOrMany();
    }

    #region --- IGenesyFunctionResolver Implementation ---

    /// <summary>
    /// Uses the current context node for local visibility.
    /// </summary>
    public IGenesyFunction ResolveFunction(string name) {
        return ResolveFunction(name, GenesyContext.Current.ContextNode);
    }

    /// <summary>
    /// Aliases and dynamic groups are returned without a visibility check. Element functions need a
    /// global element, or a local one with contextNode inside this node's local context.
    /// </summary>
    public IGenesyFunction ResolveFunction(string name, INode contextNode) {
        EnsureComponentsExecuted();
        if (_localFunctions != null && _localFunctions.TryGetValue(name, out var fun)) {
            if (fun is not GenesyElementNodeFunction t) {
                return fun;
            } else {
                if (t.Element.IsGlobal || (t.Element.IsLocal && this.IsLocalContext(contextNode))) {
                    return fun;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// The same function element with equal environment parameters is ignored.
    /// </summary>
    public void AppendFunction(GenesyFunction element, GenesyEnvironment environment) {
        if (_localFunctions == null) {
            _localFunctions = [];
        } else if (_localFunctions.Values.OfType<GenesyElementNodeFunction>().Any(a => a.Element == element && a.Environment.EqualParameters(environment))) {
            return;
        }
        var name = element.Identifier.Evaluate();
        IGenesyFunction localFunction = new GenesyElementNodeFunction() { Name = name, Element = element, Environment = environment, SourceNode = this, SourceComponent = _executingComponent, Order = _localFunctions.Count };
        // Dynamic functions with the same name are gathered into one
        // GenesyElementNodeDynamicFunction. An existing group is extended, while an alias or plain
        // function under the name is replaced by a new group.
        if (element.IsDynamic) {
            _localFunctions.TryGetValue(name, out var raw);
            if (raw is not GenesyElementNodeDynamicFunction dynFun) {
                dynFun = new GenesyElementNodeDynamicFunction(name);
            }
            dynFun.AppendFunction((GenesyElementNodeFunction)localFunction);
            localFunction = dynFun;
        }
        _localFunctions[name] = localFunction;
        if (Flags.IsTypeEnvironment && !Flags.IsComponentsExecuting) {
            ResolverVersion++;
        }
        ClearCache();
    }

    public IEnumerable<IGenesyFunction> Functions() {
        if (_localFunctions == null) {
            return [];
        }
        return _localFunctions.Values;
    }

    /// <summary>
    /// Aliases replace any function of the same name without a duplicate check and evaluate lazily,
    /// since IsLoaded starts false.
    /// </summary>
    public void AppendAlias(GenesyAlias element, GenesyEnvironment environment) {
        if (_localFunctions == null) {
            _localFunctions = [];
        }
        var name = element.Identifier.Evaluate();
        var alias = new GenesyElementNodeAlias() { Expression = element.Expression, Environment = environment, SourceNode = this, IsLoaded = false, AllowCache = !element.IsNoCache, Name = name, SourceComponent = _executingComponent, Order = _localFunctions.Count };
        _localFunctions[name] = alias;
        ClearCache();
    }

    #endregion

    #region --- IGenesyPropertyExpressionNode Implementation ---

    /// <summary>
    /// An existing property is updated in place. An existing non-property element is removed and
    /// replaced by a new property, which is also appended as a child.
    /// </summary>
    public void AppendProperty(IGenesyPropertyElement element, GenesyEnvironment environment) {
        if (_elements == null) {
            _elements = [];
        }
        GenesyPropertyNode property = null;
        var name = element.Identifier.Evaluate(this, environment);
        if (_elements.TryGetValue(name, out var node)) {
            if (node.IsPropertyNode) {
                property = (GenesyPropertyNode)node.Node;
                property.SourceComponent = _executingComponent;
                property.SetElement(element, environment);
            } else if (node.Node != null) {
                RemoveChild(node.Node);
            }
        }
        if (property == null) {
            property = new GenesyPropertyNode(element, name, environment, this);
            AppendChild(property, NodeParentDisposition.None);
        }
        // The entry is keyed by the property's own Name and records the executing component.
        _elements[property.Name] = new GenesyElementNodeElement() { Node = property, SourceNode = this, SourceComponent = _executingComponent };
        ClearCache();
    }

    #endregion

    #region --- Misc ---

    /// <summary>
    /// Forces loading and execution without reading any result.
    /// </summary>
    public void Load() {
        EnsureComponentsExecuted();
    }

    /// <summary>
    /// Returns the node to its freshly constructed state except parent, source node and source
    /// component; used by override definitions before they re-add a Main component.
    /// </summary>
    public void Clear() {
        // IGenesyExpressionNode
        _elements = null;
        // IGenesyFunctionResolver
        _localFunctions = null;
        // IGenesyTransformResolver
        _localTransforms = null;
        _localFilters = null;
        _dynamicComponents = null;
        _transformCache = null;
        _collectors = null;
        _loadedGlobalCacheVersion = 0;
        _loadedGlobalResolverVersion = 0;
        _resolverVersion = 0;

        _childNodes = null;
        _types = null;
        _components = null;
        _name = null;
        _value = null;
        _collectCache = null;
        _executingComponent = null;
        _resolutionContext = null;
        _externalLocalResolver = null;
        _childrenContentType.Clear();
        _valueContentType.Clear();
        _identifier.Clear();
        _mainComponent = null;
        _globalParameters = null;
        _tags = null;
        _loadedContext = null;
        _identifierValue = null;
        Flags.Clear();
        Initialize();
    }

    /// <summary>
    /// Type documents never unload. A non-None reason also drops the self and inherit expansions
    /// and the resolution cache, so they are rebuilt. The None reason keeps them and only forces
    /// reloading.
    /// </summary>
    public void Unload(GenesyElementNodeUnloadReason reason) {
        if (Flags.IsTypeDocument) {
            return;
        }
        if (Flags.IsComponentsLoaded) {
            Flags.IsComponentsLoaded = false;
            if (reason != GenesyElementNodeUnloadReason.None) {
                foreach (var type in _types) {
                    type.Flags.IsSelfLoaded = false;
                }
                foreach (var component in _components) {
                    component.Flags.IsInheritLoaded = false;
                }
            }
            Flags.IsComponentsChecked = false;
        }

        if (Flags.IsComponentsExecuted) {
            // Tables are cleared only when no execution is running; during execution only the
            // flags above change, but UnloadCount is still incremented.
            if (!Flags.IsComponentsExecuting) {
                Flags.IsComponentsExecuted = false;
                foreach (var component in _components) {
                    component.Flags.IsExecuted = false;
                    component.Flags.IsPending = false;
                }
                _childNodes?.Clear();
                _localTransforms?.Clear();
                _localFunctions?.Clear();
                _localFilters?.Clear();
                _elements?.Clear();
                _collectors?.Clear();
                _identifier.Clear();
                _identifierValue = null;
                _valueContentType.Clear();
                _childrenContentType.Clear();
                ClearCache();
                _value = null;
                Flags.IsValueLoaded = false;
            }

            GenesyContext.Current.Stats.UnloadCount++;
        }

        if (reason != GenesyElementNodeUnloadReason.None) {
            _resolutionContext?.ClearCache();
        }
    }

    /// <summary>
    /// Nothing loads while Execute runs, and instance-only nodes load only when they are copies of
    /// another node.
    /// </summary>
    bool CanLoad => (!Flags.IsExecuting) && (!Flags.IsInstanceOnly || _instanceSourceNode != null);

    #endregion

    #region --- IGenesyCollector Implementation ---

    public INodeComponentInstance SourceComponent {
        get => _sourceComponent;
        set {
            if (_sourceComponent == value) {
                return;
            }
            _sourceComponent = value;
        }
    }

    /// <summary>
    /// A collector element is registered once, and the list is re-sorted after each add.
    /// </summary>
    public void AppendCollector(GenesyCollector element, GenesyEnvironment environment) {
        if (_collectors == null) {
            _collectors = [];
        }
        if (_collectors.OfType<GenesyElementNodeCollector>().Any(a => a.Element == element)) {
            return;
        }

        _collectors.Add(new GenesyElementNodeCollector() { Element = element, SourceNode = this, Environment = environment, SourceComponent = _executingComponent, Order = _collectors.Count });
        _collectors.Sort(GenesyCollectorComparer.Instance);

        ClearCache();
    }

    /// <summary>
    /// Executes components first because collectors are registered during execution.
    /// </summary>
    public IEnumerable<IGenesyCollector> Collectors() {
        EnsureComponentsExecuted();
        if (_collectors == null) {
            return Enumerable.Empty<IGenesyCollector>();
        }
        return _collectors;
    }

    /// <summary>
    /// Null means nothing is cached, which differs from a cached empty result.
    /// </summary>
    internal IEnumerable<INode> ReadCollectCache(GenesyReference elementType, IEnumerable<string> context, GenesyCollectFlags flags) {
        if (_collectCache == null) {
            return null;
        }

        var cacheEntry = _collectCache.FirstOrDefault(a => a.EqualsCollect(elementType, context, flags));
        if (cacheEntry == null) {
            return null;
        }

        return cacheEntry.Nodes;
    }

    /// <summary>
    /// An existing entry only gets its nodes replaced. The context is copied into an array, so
    /// later changes to the caller's sequence do not alter the key.
    /// </summary>
    internal void WriteCollectCache(GenesyReference elementType, IEnumerable<string> context, IEnumerable<INode> nodes, GenesyCollectFlags flags) {
        _collectCache ??= [];

        var cacheEntry = _collectCache.FirstOrDefault(a => a.EqualsCollect(elementType, context, flags));
        if (cacheEntry != null) {
            cacheEntry.Nodes = nodes;
            return;
        }
        _collectCache.Add(new GenesyCollectCacheEntry() { Context = context?.ToArray(), ElementType = elementType, Nodes = nodes, Flags = flags });
    }

    #endregion

    #region --- IGenesyTaggable Implementation ---

    /// <summary>
    /// Tags() also includes static tags, so a tag already supplied statically is not added again;
    /// the comparison is by reference.
    /// </summary>
    public void AppendTag(INode tagNode) {
        // ensure components for dynamic tags
        EnsureComponentsExecuted();
        _tags ??= [];
        if (Tags().Any(a => a == tagNode)) {
            return;
        }
        _tags.Add(new GenesyElementNodeTag { SourceNode = this, SourceComponent = _executingComponent, TagNode = tagNode, Order = _tags.Count });
        ClearCache();
    }

    /// <summary>
    /// Only tags added through AppendTag can be removed; static tags from components still appear
    /// in Tags().
    /// </summary>
    public void RemoveTags(GenesyReference reference) {
        EnsureComponentsExecuted();
        if (_tags != null) {
            for (var i = _tags.Count - 1; i >= 0; i--) {
                if (reference.TypeCheck(_tags[i].TagNode) != -1) {
                    _tags.RemoveAt(i);
                }
            }
        }
        ClearCache();
    }

    /// <summary>
    /// Combines the added tags with the static tags of every component; Union drops duplicates. The
    /// result is a lazy query over the live tag list.
    /// </summary>
    public IEnumerable<INode> Tags() {
        EnsureComponentsExecuted();
        IEnumerable<INode> result;
        if (_tags == null) {
            result = Enumerable.Empty<INode>();
        } else {
            result = _tags.Select(a => a.TagNode);
        }
        foreach (var c in _components.Select(a => a.Component)) {
            var tags = GenesyContext.Current.EnumStaticTags(c);
            if (tags.Any()) {
                result = result.Union(tags);
            }
        }
        return result;
    }

    #endregion

    #region --- Global Parameters Implementation ---

    /// <summary>
    /// Replaces any parameter of the same name, so the newest value is kept and sits last in the
    /// list.
    /// </summary>
    public void AppendParameter(GenesyParameter parameter) {
        if (_globalParameters == null) {
            _globalParameters = [];
        }
        for (var i = _globalParameters.Count - 1; i >= 0; i--) {
            if (_globalParameters[i].Name == parameter.Name) {
                _globalParameters.RemoveAt(i);
            }
        }
        _globalParameters.Add(parameter);
        ClearCache();
    }

    public IEnumerable<GenesyParameter> GlobalParameters() {
        return _globalParameters;
    }

    /// <summary>
    /// Returns the source unchanged when there are no global parameters; otherwise it returns a new
    /// environment built from the source and these parameters.
    /// </summary>
    internal GenesyEnvironment PrepareEnvironment(GenesyEnvironment source) {
        if (_globalParameters == null || _globalParameters.Count == 0) {
            return source;
        }
        return new GenesyEnvironment(source, _globalParameters);
    }

    #endregion

    #region --- UIDs ---

    /// <summary>
    /// The last UID element wins, and the cached text is reset so Identifier recomputes it.
    /// </summary>
    public void AppendUid(GenesyUid element, GenesyEnvironment environment) {
        _identifier = new GenesyComponentValue<GenesyUid>() { Component = _executingComponent, Environment = environment, Value = element };
        _identifierValue = null;
    }

    /// <summary>
    /// Runs the UID element once into a text listener and caches the text. When there is no UID or
    /// its text is blank, the hash code is used in upper-case hex, e.g. 255 gives "FF".
    /// </summary>
    public string Identifier() {
        EnsureComponentsExecuted();
        if (_identifier.Value != null && _identifierValue == null) {
            using (GenesyContext.Current.BeginBlock(this, _identifier.Value, PrepareEnvironment(_identifier.Environment), GenesyContextBlockFlags.NewScope)) {
                GenesyContext.Current.OutputListener = new GenesyTextOutputListener();
                GenesyContext.Current.OutputListener.OutputReason = GenesyOutputReason.Uid;
                _identifier.Value.Execute(GenesyExecuteRequest.None);
                _identifierValue = GenesyCore.ExtractText(GenesyContext.Current.OutputListener.Container.Content, ExtractTextFlags.KeepTab | ExtractTextFlags.KeepNewLine);
            }
        }
        if (string.IsNullOrWhiteSpace(_identifierValue)) {
            _identifierValue = this.GetHashCode().ToString("x").ToUpper();
        }
        return _identifierValue;
    }

    #endregion

    #region --- remove child ---
    /// <summary>
    /// With childIndex the child list is cut by position, otherwise by reference. The element name
    /// is looked up by node when not given, and that child's collectors are dropped with it.
    /// </summary>
    public void RemoveChild(INode childNode, string elementName = null, int childIndex = -1) {
        if (childNode == null) {
            return;
        }
        if (_childNodes != null) {
            if (childIndex != -1) {
                _childNodes.RemoveAt(childIndex);
            } else {
                _childNodes.Remove(childNode);
            }
        }
        if (_elements != null) {
            elementName ??= _elements.Where(a => a.Value.Node == childNode).Select(a => a.Key).FirstOrDefault();
            if (elementName != null) {
                _elements.Remove(elementName);
                if (_collectors != null) {
                    _collectors.RemoveAll(a => a is GenesyChildNodeCollector && ((GenesyChildNodeCollector)a).Node == childNode);
                    _collectors.Sort(GenesyCollectorComparer.Instance);
                }
            }
        }
        ClearCache();
    }

    /// <summary>
    /// Keys are gathered first because removing entries while enumerating the dictionary would
    /// throw. Children are walked backwards so removal by index does not shift entries still to be
    /// visited.
    /// </summary>
    public void RemoveElements(GenesyReference targetType, bool affectChildren) {
        if (_elements != null) {
            List<string> toRemove = new List<string>();
            foreach (var i in _elements) {

                if (i.Value.Node != null) {
                    if (GenesyNodeQuery.IsMatch(i.Value.Node, targetType)) {
                        toRemove.Add(i.Key);
                    }
                }
            }
            foreach (var tr in toRemove) {
                RemoveChild(_elements[tr].Node, tr, -1);
            }
        }
        if (affectChildren && _childNodes != null) {
            for (int i = _childNodes.Count - 1; i >= 0; i--) {
                if (GenesyNodeQuery.IsMatch(_childNodes[i], targetType)) {

                    RemoveChild(_childNodes[i], null, i);
                }
            }
        }
    }
    #endregion

    /// <summary>
    /// Records the type's current global version for IsCacheValid, and sets IsString for the type
    /// named "String".
    /// </summary>
    private GenesyNodeType AddType(string name, int level) {
        var type = new GenesyNodeType {
            Level = level,
            Name = name,
            Version = GenesyContext.Current.GlobalResolutionContext.GetVersion(name)
        };
        if (name == "String") {
            Flags.IsString = true;
        }
        _types.Add(type);
        return type;
    }

    #region --- ContentType ---

    /// <summary>
    /// Returns the children content type recorded by LoadComponent, without loading.
    /// </summary>
    public GenesyReference ContentType() {
        return _childrenContentType.Value;
    }

    /// <summary>
    /// Resolves the children content type in the environment recorded with it; returns null when
    /// none is set.
    /// </summary>
    public INode ContentTypeNode() {
        if (_childrenContentType.Value == null) {
            return null;
        }
        return _childrenContentType.Value.ResolveSingleNode(_childrenContentType.Environment);
    }

    #endregion

    /// <summary>
    /// Shows the node's path.
    /// </summary>
    public override string ToString() {
        return this.Path();
    }

    /// <summary>
    /// Passes the given event args unchanged; the ResolverVersion setter passes null.
    /// </summary>
    void OnResolverVersionChanged(EventArgs e) {
        ResolverVersionChanged?.Invoke(this, e);
    }
}
