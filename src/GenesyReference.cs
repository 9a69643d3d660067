/*
 * Base class for references. Subclasses supply parsing, initialization, text form, type checking
 * and the Work resolution methods, which this class wraps. The public Resolve, ResolveNodes and
 * ResolveSingleNode methods count each call in the context stats and open a context block for a
 * given environment, closing it in finally. ResolveNodes and ResolveSingleNode then turn the work
 * result into instances under an optional container and report failure unless the Optional flag is
 * set. The reference type is computed once by CalculateReferenceType and cached for the Is
 * properties, and equality and hashing go by the cached text form.
 */
using ParserNet;
using System;
using System.Collections.Generic;
using System.Linq;
using Genesy.Nodes;
using System.Extension;

namespace Genesy.Core {
    public abstract class GenesyReference : IGenesyParsable, IGenesyOwned {
        /// <summary>
        /// Store the parse node representing this instance.
        /// </summary>
        protected DeriveNode _parseNode;
        /// <summary>
        /// Filled on the first read of ReferenceType and not recomputed afterwards.
        /// </summary>
        protected GenesyReferenceType? _referenceType;
        /// <summary>
        /// Text form stored by GetHashCode and compared by Equals.
        /// </summary>
        protected string _toStringCache;

        public GenesyElement Owner { get; set; }

        /// <summary>
        /// Bit flags; DynamicIdentifiers decides whether ResolveIdentifiers rebuilds the reference.
        /// </summary>
        public GenesyReferenceFlags Flags;

        #region Abstract

        public abstract void Load(DeriveNode node, GenesyParser parser);
        public abstract void Initialize(GenesyElementInitFlags step);
        public abstract void ToString(IndentTextWriter builder, string format);
        public abstract int TypeCheck(INode sourceNode, CheckNodeFlags flags);

        public abstract bool IsCostant();

        protected abstract GenesyReference ResolveIdentifiersWork();
        protected abstract IEnumerable<INode> ResolveNodesWork(GenesyEnvironment environment, GenesyResolveFlags flags, out bool? isFound);
        protected abstract INode ResolveSingleNodeWork(GenesyEnvironment environment, GenesyResolveFlags flags, out bool? isFound);
        protected abstract object ResolveWork(GenesyEnvironment environment, GenesyResolveFlags flags);

        #endregion

        #region Virtual

        public virtual string GetSimpleIdentifier() {
            return null;
        }

        #endregion

        #region Resolve methods

        /// <summary>
        /// The block is closed in finally, so the context stays balanced even when ResolveWork
        /// throws. With a null environment no block is opened, and the work runs in the current
        /// context.
        /// </summary>
        public object Resolve(GenesyEnvironment environment, GenesyResolveFlags flags) {
            GenesyContext.Current.Stats.ReferenceCount++;
            if (environment != null)
                GenesyContext.Current.BeginBlock(environment, GenesyContextBlockFlags.None);
            try {
                return ResolveWork(environment, flags);
            } finally {
                if (environment != null)
                    GenesyContext.Current.EndBlock();
            }
        }

        /// <summary>
        /// Resolve reference and search for nodes that match reference path.
        /// </summary>
        /// <param name="environment"></param>
        /// <param name="block">If node is not null, it should be create node with block as a parent.</param>
        /// <param name="flags"></param>
        /// <returns></returns>
        public IEnumerable<INode> ResolveNodes(GenesyEnvironment environment, GenesyContainer block, GenesyResolveFlags flags) {
            GenesyContext.Current.Stats.ReferenceCount++;
            // A container given without an environment gets a snapshot of the current context, so
            // a block is opened and the instances are later created with that environment.
            if (environment == null && block != null)
                environment = GenesyContext.Current.CreateSnapshot(null, null, GenesyContextSnapeshotFlags.None);
            if (environment != null)
                GenesyContext.Current.BeginBlock(environment, GenesyContextBlockFlags.None);
            IEnumerable<INode> result;
            bool? isFound;
            try {
                // ToArray forces any lazy sequence to run while the block is still open.
                result = ResolveNodesWork(environment, flags, out isFound).ToArray();
            } finally {
                if (environment != null)
                    GenesyContext.Current.EndBlock();
            }
            // Only element nodes survive, each becoming a new secondary instance under the
            // container; other nodes are dropped.
            if (block != null) {
                result = result.OfType<GenesyElementNode>()
                    .Select(node => GenesyCore.CreateInstance(node, block, environment, NodeParentDisposition.Default, GenesyElementNodeComponentType.Secondary))
                    .ToArray();
            }
            // When the work method left isFound null, success means at least one node. A missing
            // result without Optional is reported as a GenesyRuntimeException through
            // ExecutionControl, with a message built from the ToString text, and the result is
            // still returned.
            if (!isFound.HasValue)
                isFound = result != null && result.Any();
            if (!isFound.Value && (flags & GenesyResolveFlags.Optional) == 0)
                GenesyContext.Current.ExecutionControl.Exception(new GenesyRuntimeException(string.Format("Cannot resolve element '{0}'.", this)));
            return result;
        }

        /// <summary>
        /// Resolve reference and search for node that match reference path.
        /// </summary>
        /// <param name="environment"></param>
        /// <param name="block">If node is not null, it should be create node with block as a parent.</param>
        /// <param name="flags"></param>
        /// <returns></returns>
        public INode ResolveSingleNode(GenesyEnvironment environment, GenesyContainer block, GenesyResolveFlags flags) {
            GenesyContext.Current.Stats.ReferenceCount++;
            if (environment == null && block != null)
                environment = GenesyContext.Current.CreateSnapshot(null, null, GenesyContextSnapeshotFlags.None);
            if (environment != null)
                GenesyContext.Current.BeginBlock(environment, GenesyContextBlockFlags.None);
            INode result;
            bool? isFound;
            try {
                result = ResolveSingleNodeWork(environment, flags, out isFound);
            } finally {
                if (environment != null)
                    GenesyContext.Current.EndBlock();
            }

            // With a container, a non-element result becomes null. A true isFound from the work
            // method still stands, so no failure is reported in that case.
            if (block != null) {
                if (result is GenesyElementNode elementNode)
                    result = GenesyCore.CreateInstance(elementNode, block, environment, NodeParentDisposition.Default, GenesyElementNodeComponentType.Secondary);
                else
                    result = null;
            }
            if (!isFound.HasValue)
                isFound = result != null;
            if (!isFound.Value && (flags & GenesyResolveFlags.Optional) == 0)
                GenesyContext.Current.ExecutionControl.Exception(new GenesyRuntimeException(string.Format("Cannot resolve element '{0}'.", this)));
            return result;
        }

        /// <summary>
        /// Without dynamic identifiers the same reference is returned; otherwise the subclass
        /// builds a copy.
        /// </summary>
        public GenesyReference ResolveIdentifiers() {
            if ((Flags & GenesyReferenceFlags.DynamicIdentifiers) == 0)
                return this;
            return ResolveIdentifiersWork();
        }

        #endregion

        protected virtual GenesyReferenceType CalculateReferenceType() {
            return GenesyReferenceType.Unknown;
        }

        public int TypeCheck(INode sourceNode) {
            return TypeCheck(sourceNode, CheckNodeFlags.None);
        }

        /// <summary>
        /// These overloads pass a null environment and container, so resolution runs in the current
        /// context without creating instances.
        /// </summary>
        public IEnumerable<INode> ResolveNodes() {
            return ResolveNodes(null, null, GenesyResolveFlags.None);
        }
        public IEnumerable<INode> ResolveNodes(GenesyResolveFlags flags) {
            return ResolveNodes(null, null, flags);
        }
        public INode ResolveSingleNode() {
            return ResolveSingleNode(null, null, GenesyResolveFlags.None);
        }
        public INode ResolveSingleNode(GenesyEnvironment environment) {
            return ResolveSingleNode(environment, null, GenesyResolveFlags.None);
        }
        public INode ResolveSingleNode(GenesyResolveFlags flags) {
            return ResolveSingleNode(null, null, flags);
        }
        public override string ToString() {
            using var writer = new System.IO.StringWriter();
            ToString(new IndentTextWriter(writer), "");
            return writer.ToString();
        }

        #region Properties

        /// <summary>
        /// Computed on first read; later changes to the reference do not alter the cached value.
        /// </summary>
        public GenesyReferenceType ReferenceType {
            get {
                if (!_referenceType.HasValue)
                    _referenceType = CalculateReferenceType();
                return _referenceType.Value;
            }
        }

        /// <summary>
        /// Each test requires every bit of the named flag value to be set, which matters when that
        /// value combines several bits.
        /// </summary>
        public bool IsSimple => (ReferenceType & GenesyReferenceType.Simple) == GenesyReferenceType.Simple;

        public bool HasArguments => (ReferenceType & GenesyReferenceType.WithArguments) == GenesyReferenceType.WithArguments;

        public bool IsSimpleName => (ReferenceType & GenesyReferenceType.SimpleName) == GenesyReferenceType.SimpleName;

        public bool IsSimpleType => (ReferenceType & GenesyReferenceType.SimpleType) == GenesyReferenceType.SimpleType;

        public bool IsAny => (ReferenceType & GenesyReferenceType.Any) == GenesyReferenceType.Any;

        public bool IsVariable => (ReferenceType & GenesyReferenceType.Variable) == GenesyReferenceType.Variable;

        public bool IsAllowCache => (Flags & GenesyReferenceFlags.AllowCache) != 0;

        public bool HasDynamicIdentifiers => (Flags & GenesyReferenceFlags.DynamicIdentifiers) != 0;

        #endregion

        #region overrides

        /// <summary>
        /// Calling GetHashCode on both objects fills both text caches. After a quick hash check,
        /// the final test compares the full text forms.
        /// </summary>
        public override bool Equals(object obj) {
            var other = obj as GenesyReference;
            if (other == null)
                return false;
            if (GetHashCode() != other.GetHashCode())
                return false;
            return other._toStringCache == _toStringCache;

        }

        /// <summary>
        /// The text is cached on the first call, so changes made later are not reflected in the
        /// hash or in Equals.
        /// </summary>
        public override int GetHashCode() {
            if (_toStringCache == null)
                _toStringCache = ToString();
            return _toStringCache.GetHashCode();
        }

        #endregion
    }
}
