/*
 * Wraps a GenesyDefine built in place so that an inline define can be used wherever a reference is
 * expected. Initialize names the define after its first simple-name type, or falls back to a fixed
 * identifier, then sets its modifier flags and initializes it. Every resolve path ends in
 * ResolveSingleNodeWork, which wraps the define in a new GenesyElementNode bound to the given
 * environment or to a fresh context snapshot. TypeCheck builds a one-step navigation path from the
 * define's static identifier on first use and caches it, so the identifier must be set before the
 * first check (Initialize does this).
 */
using Genesy.Core.Expression;
using Genesy.Nodes;
using ParserNet;
using System.Extension;

namespace Genesy.Core
{
    public abstract class GenesyDefineReference : GenesyReference
    {
        /// <summary>
        /// Temporary match path, holds the lookup path of the define structures.
        /// </summary>
        private GenesyNavigationItem[] _checkPath;

        /// <summary>
        /// The define this reference stands for; the constructor creates an empty one, so it is
        /// non-null unless a caller replaces it.
        /// </summary>
        public GenesyDefine Element;

        public GenesyDefineReference()
        {
            Element = new GenesyDefine();
        }

        public override void Initialize(GenesyElementInitFlags step)
        {
            if (this.Element != null)
            {
                if (this.Element.Types != null)
                {
                    // Takes the identifier of the first type that is both a simple name and a
                    // GenesySimpleReference; for types [a, b] where both qualify, a's identifier
                    // is used and b is ignored.
                    GenesyIdentifier identifier = (from a in Element.Types.Where(a => a.IsSimpleName).OfType<GenesySimpleReference>() select a.Identifier).FirstOrDefault();
                    if (identifier != null)
                    {
                        Element.Identifier = identifier;
                    }
                }
                // Also runs when Types is null, so the define always has an identifier once
                // Initialize returns with a non-null Element.
                if (Element.Identifier == null)
                {
                    Element.Identifier = new GenesyIdentifier()
                    {
                        Static = "Anonymouse"
                    };
                }
                // Flags are OR-ed onto existing modifiers: with at least one formal argument the
                // define gets InstanceOnly and SelfImplicit, and without any it gets only
                // SelfImplicit.
                if (Element.FormalArguments != null && Element.FormalArguments.Length > 0)
                {
                    Element.Modifiers |= GenesyDefineModifier.InstanceOnly;
                }
                Element.Modifiers |= GenesyDefineModifier.SelfImplicit;
                // The define is initialized only after its identifier and modifiers are settled,
                // so it sees their final values.
                Element.Initialize(step);
            }
        }

        /// <summary>
        /// There is nothing to look up, because the reference carries its target define itself.
        /// </summary>
        protected override GenesyReference ResolveIdentifiersWork()
        {
            return this;
        }
        protected override GenesyReferenceType CalculateReferenceType()
        {
            // The result is always a simple name; a define with, say, two formal arguments yields
            // SimpleName | WithArguments.
            GenesyReferenceType result = GenesyReferenceType.SimpleName;
            if (this.Element.FormalArguments != null && this.Element.FormalArguments.Length > 0)
            {
                result |= GenesyReferenceType.WithArguments;
            }
            return result;
        }

        protected override INode ResolveSingleNodeWork(GenesyEnvironment environment, GenesyResolveFlags flags, out bool? isFound)
        {
            // Without an environment, a snapshot of the current context is taken so that the node
            // still has one.
            if (environment == null)
            {
                environment = GenesyContext.Current.CreateSnapshot(null, null, GenesyContextSnapeshotFlags.None);
            }
            // No lookup happens, so isFound is reported as null rather than true or false.
            isFound = null;

            // Each call creates a new node around the same Element, parented to the current
            // context node.
            return new GenesyElementNode(this.Element, environment, GenesyContext.Current.ContextNode);
        }
        protected override IEnumerable<INode> ResolveNodesWork(GenesyEnvironment environment, GenesyResolveFlags flags, out bool? isFound)
        {
            // The single node is returned as a sequence, so callers of the multi-node path get
            // exactly one item.
            return ResolveSingleNodeWork(environment, flags, out isFound).Create();
        }

        protected override object ResolveWork(GenesyEnvironment environment, GenesyResolveFlags flags)
        {
            bool? isFound = null;
            // The found state is discarded, and callers get only the node.
            return ResolveSingleNodeWork(environment, flags, out isFound);
        }

        public override int TypeCheck(INode sourceNode, CheckNodeFlags flags)
        {
            // The path matches source nodes against the define's static identifier as a type name;
            // Match's result is returned unchanged.
            if (_checkPath == null)
            {
                _checkPath = [new GenesyNavigationItem(this,
                               Element.Identifier.Static, GenesyNavigationItemType.Specific, GenesySpecificElementType.TypeName)];
            }
            return GenesyNodeQuery.Match(sourceNode, _checkPath, flags);
        }

        public override bool IsCostant()
        {
            // A dynamic identifier that is not constant makes the whole reference non-constant.
            // Otherwise every type must be constant, and a null type list counts as constant.
            if (Element.Identifier != null && Element.Identifier.Dynamic != null && !Element.Identifier.Dynamic.IsCostant())
            {
                return false;
            }
            if (Element.Types != null)
            {
                return Element.Types.All(a => a.IsCostant());
            }
            return true;
        }
    }
}
