/*
 * Tracks the runtime state of one execution: a stack of blocks and a parallel stack of parameters,
 * plus global parameters, mappings, resolvers and memoized static results. BeginBlock records the
 * current heights of the parameter stack, user contexts and resolver list in the new block.
 * EndBlock truncates all three back to those heights unless the block has NoRestore. Name lookups
 * scan the parameter stack from the top down to the active scope's pointer, then fall back to
 * globals. Each push, pop or non-reference value change stamps the scope block with a fresh
 * environment version, which CreateSnapshot uses to reuse its last snapshot.
 */
using Genesy.Core;
using Genesy.Core.Expression;
using static Genesy.Core.Services;
using Genesy.Nodes;
using System;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.Linq;
using System.Threading;

namespace Genesy.Core;

// Classe de contexto principal
public sealed class GenesyContext : IDisposable
{
	/// <summary>
	/// Held in an AsyncLocal, so each async flow sees its own context. The Stats and
	/// ExecutionControl used by several methods below are read through it rather than through this
	/// instance.
	/// </summary>
	public static GenesyContext Current { get => _current.Value; set => _current.Value = value; }

	private int _cacheVersion; // Aumenta sempre que o status de algo é alterado
	/// <summary>
	/// Source of cache versions: InvalidateCache hands out its value and then increments it, so the
	/// constructor's call yields version 0, the next call 1, and so on.
	/// </summary>
	private int _lastCacheVersion;
	/// <summary>
	/// Monotonic counter. Each change to the parameter stack takes the next value as the scope's
	/// EnvironmentVersion, so two different stack states never get the same version.
	/// </summary>
	private int _lastEnvironmentVersion;
	/// <summary>
	/// Both sizes track the element counts of the two lists below; each push and pop updates the
	/// size together with its list.
	/// </summary>
	private int _blockStackSize;
	private int _parametersStackSize;
	private List<GenesyContextBlock> _blockStack;
	private List<GenesyParameter> _parametersStack;
	private List<string> _userContexts;
	private Dictionary<GenesyExpression, object> _staticExpressions; // Expressões marcadas como estáticas e que possuem resultado já calculado ou exec
	/// <summary>
	/// Maps each component to the nodes tagged on it; a node is stored once per component.
	/// </summary>
	private Dictionary<INodeComponent, HashSet<INode>> _staticTags;
	private Dictionary<string, object> _globalMapping;
	/// <summary>
	/// Parameters created with the Global flag, keyed by name; lookups reach them only after the
	/// stack search finds nothing.
	/// </summary>
	private Dictionary<string, GenesyParameter> _globalParameters;

	public bool IsCacheEnabled;
	public GenesyExecutionStats Stats;
	public IGenesyExecutionControl ExecutionControl;
	public GenesyGlobalResolutionContext GlobalResolutionContext;
	public GenesyContextBlock ActiveBlock;
	public GenesyContextFlags Flags;
	public HashSet<string> LoadedInputs;

	public GenesyContext()
	{
		_blockStack = new List<GenesyContextBlock>();
		_parametersStack = new List<GenesyParameter>();
		_userContexts = new List<string>();
		_globalParameters = new Dictionary<string, GenesyParameter>();
		LoadedInputs = new HashSet<string>();
		ExecutionControl = GenesyNullExecutionControl.Instance;
		ExecutionControl.ExecutionStatus = GenesyExecutionStatus.Executing;
		Stats = new GenesyExecutionStats();

		IsCacheEnabled = true;
		// The cache flag is set first because InvalidateCache does nothing while caching is off.
		InvalidateCache();
		GlobalResolutionContext = new GenesyGlobalResolutionContext(GlobalCatalog.EnumNodeResolvers(), GenesyResolverFlags.None);
	}

	#region Mapping

	public void SetGlobalMapping(string identifier, object value)
	{
		if (_globalMapping == null)
			_globalMapping = new Dictionary<string, object>();

		_globalMapping[identifier] = value;
	}

	/// <summary>
	/// Returns null both for an unknown identifier and for one mapped to null.
	/// </summary>
	public object GetGlobalMapping(string identifier)
	{
		if (_globalMapping == null)
			return null;

		if (_globalMapping.TryGetValue(identifier, out object value))
			return value;

		return null;
	}

	#endregion

	#region Static expressions

	/// <summary>
	/// Memoizes by expression: the first call evaluates with no arguments and the NoStatic flag.
	/// Later calls return the stored result, including a null one, without evaluating again.
	/// </summary>
	public object EvaluateStaticExpression(GenesyExpression expression)
	{
		if (_staticExpressions == null)
			_staticExpressions = new Dictionary<GenesyExpression, object>();

		if (_staticExpressions.TryGetValue(expression, out object result))
			return result;

		result = expression.Evaluate(null, null, GenesyExpressionEvalFlags.NoStatic);
		_staticExpressions[expression] = result;
		return result;
	}

	public IEnumerable<INode> EnumStaticTags(INodeComponent component)
	{
		if (_staticTags != null && _staticTags.TryGetValue(component, out HashSet<INode> set))
			return set;
		else
			return Enumerable.Empty<INode>();
	}

	/// <summary>
	/// The set is created on first use for each component; adding the same node again has no
	/// effect.
	/// </summary>
	public void AddStaticTag(INodeComponent component, INode tagNode)
	{
		if (_staticTags == null)
			_staticTags = new Dictionary<INodeComponent, HashSet<INode>>();

		if (!_staticTags.TryGetValue(component, out HashSet<INode> set))
		{
			set = new HashSet<INode>();
			_staticTags[component] = set;
		}

		set.Add(tagNode);
	}

	#endregion

	#region Cache

	public int CacheVersion => _cacheVersion;

	public void InvalidateCache()
	{
		if (IsCacheEnabled)
			_cacheVersion = _lastCacheVersion++;
	}

	#endregion

	/// <summary>
	/// Replaces this context's global parameters and resolvers with those of the source. The global
	/// mapping is replaced only when the source has one; otherwise this one is left as it is.
	/// Global parameters are rebuilt as new GenesyParameter instances from the source ones, while
	/// resolvers and mapped values are added as the same objects. Both contexts need an active
	/// block for the final loop index copy.
	/// </summary>
	public void Import(GenesyContext context)
	{
		_globalParameters.Clear();
		foreach (var item in context._globalParameters)
			_globalParameters[item.Key] = new GenesyParameter(item.Value);

		GlobalResolutionContext.Resolvers.Clear();
		foreach (var item in context.GlobalResolutionContext.Resolvers)
			GlobalResolutionContext.Resolvers.Add(item);

		if (context._globalMapping != null)
		{
			if (_globalMapping != null)
				_globalMapping.Clear();
			else
				_globalMapping = new Dictionary<string, object>();

			foreach (var item in context._globalMapping)
				_globalMapping[item.Key] = item.Value;
		}

		ActiveBlock.LoopItemIndex = context.ActiveBlock.LoopItemIndex;
	}

	/// <summary>
	/// Pushes the environment's parameters into the active block's range, so they are dropped at
	/// that block's EndBlock unless it has NoRestore.
	/// </summary>
	public void Import(GenesyEnvironment environment)
	{
		// Import parameters
		if (environment.Parameters != null && environment.Parameters.Length > 0)
		{
			// Runs from the last element to the first, so Parameters[0] ends on top of the stack
			// and wins a name lookup in FindParameter over later entries with the same name.
			for (int i = environment.Parameters.Length - 1; i >= 0; i--)
			{
				_parametersStack.Add(environment.Parameters[i]);
				_parametersStackSize++;
				ActiveBlock.ScopeBlock.EnvironmentVersion = ++_lastEnvironmentVersion;
			}
		}

		// Import user contexts
		if (environment.UserContexts != null && environment.UserContexts.Length > 0)
		{
			foreach (var userContext in environment.UserContexts)
				_userContexts.Add(userContext);
		}
	}

	/// <summary>
	/// Captures the parameters between two blocks as an environment, which Import can later push
	/// again.
	/// </summary>
	public GenesyEnvironment CreateSnapshot(GenesyContextBlock startBlock = null, GenesyContextBlock endBlock = null, GenesyContextSnapeshotFlags flags = GenesyContextSnapeshotFlags.None)
	{
		Current.Stats.SnapshotsCount++;
		// A cached snapshot is reused only when the scope's version and both bounds match. Only
		// snapshots without flags are cached, so a copy is never mixed up with shared references.
		if (flags == GenesyContextSnapeshotFlags.None &&
			ActiveBlock.ScopeBlock.LastSnapshot != null &&
			ActiveBlock.ScopeBlock.LastSnapshot.Version == ActiveBlock.ScopeBlock.EnvironmentVersion &&
			ActiveBlock.ScopeBlock.LastSnapshot.StartBlock == startBlock &&
			ActiveBlock.ScopeBlock.LastSnapshot.EndBlock == endBlock)
		{
			Current.Stats.SnapshotsCacheHints++;
			return ActiveBlock.ScopeBlock.LastSnapshot;
		}

		// Cria um ambiente com os parametros empilhados
		var environment = new GenesyEnvironment();

		if (_parametersStackSize > 0)
		{
			// Without a start block the range begins at the active scope's pointer, so parameters
			// of enclosing scopes are left out.
			int startIndex;
			if (startBlock != null)
				startIndex = startBlock.ScopeBlock.ParametersPointer;
			else
				startIndex = ActiveBlock.ScopeBlock.ParametersPointer;

			int endIndex;
			// With an end block the range stops just below the scope pointer of the block after
			// it, or reaches the top when the end block is innermost. Example: if the next block's
			// scope starts at 3, the range ends at index 2.
			if (endBlock != null)
			{
				if (endBlock.Next == null)
					endIndex = _parametersStackSize - 1;
				else
					endIndex = endBlock.Next.ScopeBlock.ParametersPointer - 1;
			}
			else
				endIndex = _parametersStackSize - 1;

			// An empty or inverted range leaves Parameters null rather than an empty array.
			if (endIndex - startIndex >= 0)
			{
				// The set compares by name and the loop walks from the top down, so only the
				// innermost parameter of each name is kept; for a stack a, b, a the lower a is
				// dropped.
				var snapshotParameters = new HashSet<GenesyParameter>(GenesyParameterNameEqualityComparer.Instance);
				for (int i = endIndex; i >= startIndex; i--)
				{
					var parameter = _parametersStack[i];
					// Writable references are added as the same instance unless CopyReferences is
					// set, so later changes to them are seen both live and in the snapshot.
					// Everything else is copied into a new GenesyParameter.
					if ((flags & GenesyContextSnapeshotFlags.CopyReferences) == 0 && parameter.IsReference && !parameter.IsReadOnly)
					{
						snapshotParameters.Add(parameter);
					}
					else
					{
						if (!snapshotParameters.Contains(parameter))
							snapshotParameters.Add(new GenesyParameter(parameter));
					}
				}

				environment.Parameters = snapshotParameters.ToArray();
			}
		}

		// Copia os UserContexts
		if (_userContexts.Count > 0)
			environment.UserContexts = _userContexts.ToArray();

		// The version stamp lets the next call with the same bounds return this environment until
		// the scope's parameters change.
		environment.Version = ActiveBlock.ScopeBlock.EnvironmentVersion;
		environment.StartBlock = startBlock;
		environment.EndBlock = endBlock;

		if (flags == GenesyContextSnapeshotFlags.None)
			ActiveBlock.ScopeBlock.LastSnapshot = environment;
		return environment;
	}

	/// <summary>
	/// Nested resolution contexts are flattened recursively, so only their leaf resolvers are
	/// added; null is ignored.
	/// </summary>
	public void AppendGlobalResolver(INodeResolver resolver)
	{
		if (resolver != null)
		{
			if (resolver is GenesyResolutionContext resolutionContext)
			{
				foreach (var item in resolutionContext.Resolvers)
					AppendGlobalResolver(item);
			}
			else
			{
				GlobalResolutionContext.Add(resolver);
			}
		}
	}

	/// <summary>
	/// CreateAlways skips the lookup and always pushes a new parameter, shadowing any of the same
	/// name. OnlyExisting returns null when nothing is found. Any other mode looks up first and
	/// creates on a miss.
	/// </summary>
	public GenesyParameter FindParameter(string name, GenesyReference type, GenesyParameterFlags flags, GenesyParameterCreation creationFlags)
	{
		// To improve performance, it just verifies the stack of parameters to detect a stack overflow.
		// Since block iterates over block, the user may put a recursive call without any parameters
		// Requires the parameters accumulation after the body execution
		if (_parametersStackSize > GenesyCore.Options.MaxParameterStackSize)
			Current.ExecutionControl.Exception(new StackOverflowException("Parameter stack overflow."));

		GenesyParameter foundParameter = null;
		if (creationFlags != GenesyParameterCreation.CreateAlways)
		{
			// Scans from the top down to the active scope's pointer only, so parameters of
			// enclosing scopes below it are not visible; the topmost match wins.
			for (int i = _parametersStackSize - 1; i >= ActiveBlock.ScopeBlock.ParametersPointer; i--)
			{
				var parameter = _parametersStack[i];
				if (parameter.Name == name)
				{
					foundParameter = parameter;
					break;
				}
			}

			if (foundParameter == null)
			{
				if (!_globalParameters.TryGetValue(name, out foundParameter))
					foundParameter = null;
			}
		}

		if (foundParameter == null && creationFlags != GenesyParameterCreation.OnlyExisting)
		{
			foundParameter = new GenesyParameter()
			{
				Name = name,
				Type = type,
				Flags = flags,
			};

			// A global replaces any global of the same name and is not touched by EndBlock. Other
			// parameters are pushed and bump the scope's version, so cached snapshots no longer
			// match.
			if ((flags & GenesyParameterFlags.Global) != 0)
			{
				_globalParameters[name] = foundParameter;
			}
			else
			{
				_parametersStack.Add(foundParameter);
				_parametersStackSize++;
				ActiveBlock.ScopeBlock.EnvironmentVersion = ++_lastEnvironmentVersion;
			}
		}

		return foundParameter;
	}

	/// <summary>
	/// With UserCall, the names this, in and out and any readonly parameter are rejected through
	/// the execution control before the value is stored.
	/// </summary>
	public GenesyParameter SetParameterValue(string name, GenesyReference type, object value, GenesyParameterFlags flags, GenesyParameterCreation creationFlags)
	{
		if ((flags & GenesyParameterFlags.UserCall) != 0)
		{
			if (name == "this" ||
				name == "in" ||
				name == "out")
			{
				Current.ExecutionControl.Exception(new GenesyRuntimeException($"'${name}' is as a system readonly parameter."));
			}
		}

		var variable = FindParameter(name, type, flags, creationFlags);
		if (variable == null)
			Current.ExecutionControl.Exception(new GenesyRuntimeException($"Variable or argument '${name}' not declared."));

		if ((flags & GenesyParameterFlags.UserCall) != 0)
		{
			if (variable.IsReadOnly)
				Current.ExecutionControl.Exception(new GenesyRuntimeException($"'${name}' is readonly."));
		}

		// Unless Unchecked is set, a dynamic value takes on the parameter's type, while other
		// values are converted by LoadValue to that type.
		if ((flags & GenesyParameterFlags.Unchecked) == 0)
		{
			if (value is GenesyDynamicValue dynamicValue)
				dynamicValue.Type = variable.Type;
			else
				value = GenesyCore.LoadValue(value, variable.Type);
		}

		// The comparison is by reference, so a new boxed value equal to the old one still counts
		// as a change. Value changes on reference parameters do not bump the version, so a cached
		// snapshot still matches after them.
		if (variable.Value != value)
		{
			variable.Value = value;
			if (!variable.IsReference)
				ActiveBlock.ScopeBlock.EnvironmentVersion = ++_lastEnvironmentVersion;
		}

		return variable;
	}

	public GenesyParameter GetParameter(string name)
	{
		return FindParameter(name, null, GenesyParameterFlags.None, GenesyParameterCreation.OnlyExisting);
	}

	/// <summary>
	/// this and _NODE are answered from the active block without a stack lookup. Other names return
	/// the extracted value, or null when not declared.
	/// </summary>
	public object GetParameterValue(string name)
	{
		if (name == "this")
			return ThisValue;

		if (name == "_NODE")
			return ContextNode;

		var parameter = FindParameter(name, null, GenesyParameterFlags.None, GenesyParameterCreation.OnlyExisting);
		return parameter != null ? GenesyCore.ExtractValue(parameter.Value) : null;
	}

	/// <summary>
	/// With one bound null the other is used alone. With both, the range runs from the start
	/// block's pointer to just below the block after the end block, or to the top.
	/// </summary>
	public IEnumerable<GenesyParameter> GetParameters(GenesyContextBlock startBlock, GenesyContextBlock endBlock)
	{
		if (endBlock == null)
			return GetParameters(startBlock);
		else if (startBlock == null)
			return GetParameters(endBlock);
		else
			return GetParameters(startBlock.ParametersPointer, (endBlock.Next != null ? endBlock.Next.ParametersPointer - 1 : _parametersStackSize - 1));
	}

	/// <summary>
	/// With no reference block or the active one, yields the innermost scope: from the nearest
	/// NewScope block at or below the active block up to the top. For another block, yields from
	/// its pointer up to just before the next NewScope block above it. Example: blocks with
	/// pointers 0, 2 and 4 where only the first and third open a scope, 6 parameters, and the first
	/// block as reference give indices 0 to 3.
	/// </summary>
	public IEnumerable<GenesyParameter> GetParameters(GenesyContextBlock referenceBlock)
	{
		int startIndex = -1;
		int endIndex = -1;

		if (referenceBlock == null || referenceBlock == ActiveBlock)
		{
			endIndex = _parametersStackSize - 1;
			for (var blockScopeBlock = ActiveBlock; blockScopeBlock != null; blockScopeBlock = blockScopeBlock.Previous)
			{
				if ((blockScopeBlock.Flags & GenesyContextBlockFlags.NewScope) != 0)
				{
					startIndex = blockScopeBlock.ParametersPointer;
					break;
				}
			}

			// No NewScope block found means the whole stack is in range.
			if (startIndex == -1)
				startIndex = 0;
		}
		else
		{
			// Para o Next
			var nextBlock = referenceBlock.Next;

			startIndex = referenceBlock.ParametersPointer;
			for (; nextBlock != null; nextBlock = nextBlock.Next)
			{
				if ((nextBlock.Flags & GenesyContextBlockFlags.NewScope) != 0)
				{
					endIndex = nextBlock.ParametersPointer - 1;
					break;
				}
			}

			if (endIndex == -1)
				endIndex = _parametersStackSize - 1;
		}

		return GetParameters(startIndex, endIndex);
	}

	/// <summary>
	/// Lazy iterator yielding from endIndex down to startIndex, so the top comes first. It reads
	/// the stack when enumerated, not when called, and yields nothing if either bound is out of
	/// range.
	/// </summary>
	private IEnumerable<GenesyParameter> GetParameters(int startIndex, int endIndex)
	{
		if (startIndex >= 0 && endIndex >= 0 && startIndex < _parametersStackSize && endIndex < _parametersStackSize)
		{
			for (int i = endIndex; i >= startIndex; i--)
			{
				yield return _parametersStack[i];
			}
		}
	}

	public GenesyContextBlock BeginBlock(GenesyContextBlockFlags flags = GenesyContextBlockFlags.None)
	{
		return BeginBlock(ContextNode, ContextElement, null, flags);
	}

	public GenesyContextBlock BeginBlock(GenesyElement openElement, GenesyContextBlockFlags flags = GenesyContextBlockFlags.None)
	{
		return BeginBlock(ContextNode, openElement, null, flags);
	}

	public GenesyContextBlock BeginBlock(INode contextNode, GenesyContextBlockFlags flags = GenesyContextBlockFlags.None)
	{
		return BeginBlock(contextNode, null, null, flags);
	}

	public GenesyContextBlock BeginBlock(GenesyEnvironment environment, GenesyContextBlockFlags flags = GenesyContextBlockFlags.None)
	{
		return BeginBlock(ContextNode, null, environment, flags);
	}

	public GenesyContextBlock BeginBlock(GenesyElement openElement, GenesyEnvironment environment, GenesyContextBlockFlags flags = GenesyContextBlockFlags.None)
	{
		return BeginBlock(ContextNode, openElement, environment, flags);
	}

	public GenesyContextBlock BeginBlock(INodeComponentInstance componentInstance, GenesyContextBlockFlags flags = GenesyContextBlockFlags.None)
	{
		// The as casts turn a component or environment of another type into null instead of
		// failing.
		return BeginBlock(componentInstance.Container, componentInstance.Component as GenesyElement, componentInstance.Environment as GenesyEnvironment, flags);
	}

	/// <summary>
	/// Each block records the current heights of the parameter stack and user contexts and the
	/// resolver version, which EndBlock restores later.
	/// </summary>
	public GenesyContextBlock BeginBlock(INode contextNode, GenesyElement openElement, GenesyEnvironment environment, GenesyContextBlockFlags flags = GenesyContextBlockFlags.None)
	{
		if (_blockStackSize > GenesyCore.Options.MaxBlockStackSize)
			Current.ExecutionControl.Exception(new StackOverflowException("Block stack overflow."));

		// The first block always opens a scope. So does a block given an environment, unless
		// Import is set, in which case the environment's parameters join the enclosing scope.
		if (ActiveBlock == null  || (environment != null && (flags & GenesyContextBlockFlags.Import) == 0))
			flags |= GenesyContextBlockFlags.NewScope;

		var newBlockScope = new GenesyContextBlock();
		newBlockScope.Context = this;
		newBlockScope.ContextElement = openElement;
		newBlockScope.ContextNode = contextNode;
		newBlockScope.OutputNode = contextNode;
		newBlockScope.Flags = flags;
		newBlockScope.UserContextsPointer = _userContexts.Count;
		newBlockScope.ParametersPointer = _parametersStackSize;
		newBlockScope.GlobalResolutionContextVersion = GlobalResolutionContext.Resolvers.Version;
		newBlockScope.BlockIndex = _blockStackSize;
		newBlockScope.ResolutionContext = contextNode.GetResolutionContext();

		// A block for a different node starts with that node as this and no output listener; a
		// block for the same node inherits both from the active block.
		if (ActiveBlock == null || contextNode != ContextNode)
		{
			newBlockScope.OutputListener = null;
			newBlockScope.ThisValue = contextNode;
		}
		else
		{
			newBlockScope.ThisValue = ThisValue;
			newBlockScope.OutputListener = OutputListener;
		}

		if (ActiveBlock != null)
		{
			newBlockScope.Previous = ActiveBlock;
			ActiveBlock.Next = newBlockScope;

			// Suporte ao loop
			newBlockScope.LoopItemIndex = ActiveBlock.LoopItemIndex;
		}

		_blockStack.Add(newBlockScope);
		_blockStackSize++;

		// A block that opens no scope shares its parent's scope block, so version stamps and
		// cached snapshots are kept per scope rather than per block.
		if ((newBlockScope.Flags & GenesyContextBlockFlags.NewScope) != 0)
			newBlockScope.ScopeBlock = newBlockScope;
		else
			newBlockScope.ScopeBlock = ActiveBlock.ScopeBlock;

		// The block is made active before Import so that the imported parameters fall in its range
		// and the version bump lands on its scope.
		ActiveBlock = _blockStack[_blockStackSize - 1];
		if (environment != null)
			Import(environment);

		return newBlockScope;
	}

	/// <summary>
	/// Always pops the top block, so blocks must be ended in reverse order of BeginBlock.
	/// </summary>
	public void EndBlock()
	{
		var oldBlock = ActiveBlock;
		_blockStack.RemoveAt(_blockStackSize - 1);
		_blockStackSize--;
		ActiveBlock = _blockStackSize == 0 ? null : _blockStack[_blockStackSize - 1];

		oldBlock.Flags |= GenesyContextBlockFlags.Closed;

		// NoRestore keeps the parameters, resolvers and user contexts added inside the block,
		// leaving them to the enclosing block.
		if ((oldBlock.Flags & GenesyContextBlockFlags.NoRestore) == 0)
		{
			while (_parametersStackSize > oldBlock.ParametersPointer)
			{
				_parametersStack.RemoveAt(_parametersStackSize - 1);
				_parametersStackSize--;
				// A removed parameter changes the scope version, so a snapshot cached while it was
				// on the stack is no longer matched.
				oldBlock.ScopeBlock.EnvironmentVersion = ++_lastEnvironmentVersion;
			}

			GlobalResolutionContext.Resolvers.Rollback(oldBlock.GlobalResolutionContextVersion);

			while (_userContexts.Count > oldBlock.UserContextsPointer)
				_userContexts.RemoveAt(_userContexts.Count - 1);
		}

		if (_blockStackSize > 0)
			ThisValue = ThisValue; // Restaura o valor de this

		// Unlinks the popped block from the new active one; the popped block keeps its Previous
		// link.
		if (ActiveBlock != null)
			ActiveBlock.Next = null;
	}

	/// <summary>
	/// Getters in this group return null with no active block, while setters write into the active
	/// block and need one to exist.
	/// </summary>
	public object ThisValue
	{
		get
		{
			if (ActiveBlock == null)
				return null;

			return ActiveBlock.ThisValue;
		}
		set
		{
			ActiveBlock.ThisValue = value;
		}
	}

	public IList<string> UserContexts => _userContexts;

	public IGenesyOutputListener OutputListener
	{
		get
		{
			if (ActiveBlock == null)
				return null;

			return ActiveBlock.OutputListener;
		}
		set
		{
			ActiveBlock.OutputListener = value;
		}
	}

	/// <summary>
	/// Casts the first block's element, so it fails when that element is not a document or when no
	/// block is open.
	/// </summary>
	public GenesyDocument StartDocument => (GenesyDocument)_blockStack[0].ContextElement;

	/// <summary>
	/// The innermost open block whose element is a document, or null when there is none.
	/// </summary>
	public GenesyDocument ActiveDocument => _blockStack.Select(block => block.ContextElement).OfType<GenesyDocument>().LastOrDefault();

	public GenesyElement ActiveInstruction
	{
		get
		{
			if (ActiveBlock == null)
				return null;

			return ActiveBlock.ActiveInstruction;
		}
		set
		{
			ActiveBlock.ActiveInstruction = value;
		}
	}

	/// <summary>
	/// Falls back to the global resolution context when no block is active or the active block has
	/// none.
	/// </summary>
	public GenesyResolutionContext ActiveResolutionContext
	{
		get
		{
			if (ActiveBlock != null && ActiveBlock.ResolutionContext != null)
				return ActiveBlock.ResolutionContext;

			return GlobalResolutionContext;
		}
		set
		{
			ActiveBlock.ResolutionContext = value;
		}
	}

	public GenesyExpression ActiveExpression
	{
		get
		{
			if (ActiveBlock == null)
				return null;

			return ActiveBlock.ActiveExpression;
		}
		set
		{
			ActiveBlock.ActiveExpression = value;
		}
	}

	public ILanguageElement ActiveElement
	{
		get
		{
			if (ActiveBlock == null)
				return null;

			return ActiveBlock.ActiveElement;
		}
	}

	public INode ContextNode
	{
		get
		{
			if (ActiveBlock == null)
				return null;

			return ActiveBlock.ContextNode;
		}
		set
		{
			ActiveBlock.ContextNode = value;
		}
	}

	public int? LoopItemIndex
	{
		get
		{
			if (ActiveBlock == null)
				return null;

			return ActiveBlock.LoopItemIndex;
		}
		set
		{
			ActiveBlock.LoopItemIndex = value;
		}
	}

	public GenesyElement ContextElement
	{
		get
		{
			if (ActiveBlock == null)
				return null;

			return ActiveBlock.ContextElement;
		}
	}

	public int BlockStackSize => _blockStackSize;

	public GenesyContextBlock RootBlock => _blockStack.FirstOrDefault();

	/// <summary>
	/// Takes the last node AncestorsOrSelf yields for the current context node; needs an active
	/// block.
	/// </summary>
	public INode RootNode()
	{
		return this.ContextNode.AncestorsOrSelf().LastOrDefault();
	}

	/// <summary>
	/// Exact, case-sensitive match against the user contexts pushed so far.
	/// </summary>
	public bool IsInsideUserContext(string name)
	{
		return _userContexts.Any(a => a == name);
	}

	private static AsyncLocal<GenesyContext> _current = new AsyncLocal<GenesyContext>();

	/// <summary>
	/// Drops the stacks, caches, execution control and stats. Global parameters, mappings and
	/// resolvers stay, and calls that use the dropped lists fail afterwards.
	/// </summary>
	public void Dispose()
	{
		_blockStack = null;
		_blockStackSize = 0;
		_parametersStackSize = 0;
		_parametersStack = null;
		_userContexts = null;
		_staticExpressions = null;
		_staticTags = null;
		ExecutionControl = null;
		Stats = null;
	}
}
