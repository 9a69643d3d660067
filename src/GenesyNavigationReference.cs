/*
 * Represents a reference as a chain of navigation steps held in Path. Load builds the chain from
 * parse-tree children, and ToString writes it back with backslash separators. Resolution navigates
 * the path from the current context node through GenesyNodeQuery and extracts the nodes; the
 * single-node form takes the first of them. CalculateReferenceType classifies only one-step paths
 * that have no filter, and the base class's IsSimple and related checks, used by
 * GetSimpleIdentifier, read that result. Initialize walks every step's arguments and filter and
 * raises the DynamicIdentifiers flag that ResolveIdentifiers relies on.
 */
using Genesy.Core.Expression;
using Genesy.Nodes;
using ParserNet;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Genesy.Core {
    public sealed class GenesyNavigationReference : GenesyReference {

        /// <summary>
        /// Ordered navigation steps. Load appends one step per navigation mode symbol and fills the
        /// last step from each navigation item symbol.
        /// </summary>
        public GenesyNavigationItem[] Path;

        public GenesyNavigationReference() {

        }

        /// <summary>
        /// Builds a one-step path whose single element is a Name carrying the given identifier.
        /// </summary>
        public GenesyNavigationReference(string identifier, GenesyNavigationItemType itemType) {
            Path = [new GenesyNavigationItem(this, identifier, itemType, GenesySpecificElementType.Name)];
        }

        /// <summary>
        /// Only references classified as simple have an identifier to return. It is the sole
        /// element of the first group of the first step, evaluated now, so a dynamic identifier
        /// yields its current value.
        /// </summary>
        public override string GetSimpleIdentifier() {
            if (!IsSimple) return null;
            return Path[0].Groups[0].Elements[0].Identifier.Evaluate();
        }

        #region Resolve methods

        protected override INode ResolveSingleNodeWork(GenesyEnvironment environment, GenesyResolveFlags flags, out bool? isFound) {
            return ResolveNodesWork(environment, flags, out isFound).FirstOrDefault();
        }

        protected override object ResolveWork(GenesyEnvironment environment, GenesyResolveFlags flags) {
            return ResolveNodesWork(environment, flags, out _);
        }

        /// <summary>
        /// The environment parameter is not read; navigation starts from the current context's
        /// node. isFound stays null, so the caller decides success from whether any node came back.
        /// </summary>
        protected override IEnumerable<INode> ResolveNodesWork(GenesyEnvironment environment, GenesyResolveFlags flags, out bool? isFound) {
            isFound = null;
            return GenesyCore.ExtractNodes(
                GenesyNodeQuery.Navigate(GenesyContext.Current.ContextNode, Path)
            );
        }

        /// <summary>
        /// Reached only through ResolveIdentifiers when DynamicIdentifiers is set, so the XOR
        /// clears that flag on the copy. Each step is rebuilt with its identifiers resolved, and
        /// this instance is left unchanged.
        /// </summary>
        protected override GenesyReference ResolveIdentifiersWork() {
            var result = new GenesyNavigationReference();
            result.Owner = Owner;
            result.Flags = Flags ^ GenesyReferenceFlags.DynamicIdentifiers;
            result.Path = new GenesyNavigationItem[Path.Length];
            for (var i = 0; i < Path.Length; i++)
                result.Path[i] = Path[i].ResolveIdentifiers();
            return result;
        }

        #endregion

        #region Intance methods

        /// <summary>
        /// Only a one-step path without a filter is classified; anything longer stays Unknown. For
        /// example, a lone Specific step in Normal mode with no value mode and one group holding
        /// one non-negated Name element gives SimpleName; the same step with a type element gives
        /// SimpleType. A Variable step that has arguments or creates an instance gets WithArguments
        /// but not Variable.
        /// </summary>
        protected override GenesyReferenceType CalculateReferenceType() {
            var result = GenesyReferenceType.Unknown;
            if (Path != null && Path.Length == 1 && Path[0].Filter == null) {
                if (Path[0].Arguments != null || Path[0].IsCreateInstance)
                    result |= GenesyReferenceType.WithArguments;
                if (Path[0].ItemType == GenesyNavigationItemType.Any)
                    result |= GenesyReferenceType.Any;
                else if (Path[0].ItemType == GenesyNavigationItemType.Variable && (result & GenesyReferenceType.WithArguments) == 0)
                    result |= GenesyReferenceType.Variable;
                else if (
                    Path[0].ItemType == GenesyNavigationItemType.Specific &&
                    Path[0].ItemMode == GenesyNavigationItemMode.Normal &&
                    Path[0].ValueMode == GenesyNavigationValueMode.None &&
                    Path[0].Filter == null &&
                    Path[0].Groups.Length == 1 &&
                    Path[0].Groups[0].Elements.Length == 1 &&
                    !Path[0].Groups[0].Elements[0].NotMode) {
                    if (Path[0].Groups[0].Elements[0].ElementType == GenesySpecificElementType.Name)
                        result |= GenesyReferenceType.SimpleName;
                    else
                        result |= GenesyReferenceType.SimpleType;
                }
            }
            return result;
        }

        public override void Initialize(GenesyElementInitFlags step) {
            // initialize expressions
            foreach (var path in Path) {
                // initialize arguments
                if (path.Arguments != null)
                    foreach (var arg in path.Arguments)
                        if (arg.Expression != null)
                            arg.Expression.Initialize(step);

                if (path.Filter != null) {
                    path.Filter.Initialize(step);
                    path.Filter.Flags |= GenesyExpressionFlags.DebugBreak;
                }

                // Any step holding dynamic identifiers marks the whole reference, so
                // ResolveIdentifiers will rebuild it.
                if (path.HasDynamicIdentifiers()) {
                    Flags |= GenesyReferenceFlags.DynamicIdentifiers;
                }
            }
        }

        /// <summary>
        /// Each NavigationMode symbol appends an empty step, and the NavigationItem that follows
        /// fills the latest step; a double backslash marks that step as looping. A path that starts
        /// with an item and no mode gets its first step created on demand.
        /// </summary>
        public override void Load(DeriveNode node, GenesyParser parser) {
            _parseNode = node;

            foreach (var subnode in node.Children) {
                switch ((GenesySymbol)subnode.SymbolId) {
                    case GenesySymbol.NavigationMode:
                        // parse navigation mode
                        var item = new GenesyNavigationItem(this);
                        Array.Resize(ref Path, Path.Length + 1);
                        Path[Path.Length - 1] = item;
                        if (subnode.Text == "\\\\")
                            item.ItemMode = GenesyNavigationItemMode.Loop;
                        break;
                    // parse navigation item
                    case GenesySymbol.NavigationItem:
                        if (Path == null)
                            Path = [new GenesyNavigationItem(this)];
                        // Loads into the last step. A Variable step loaded when the path already
                        // has more than one step is rejected with ArgumentException.
                        Path[Path.Length - 1].Load(subnode, parser);

                        // if is a variable identifier, ample not accept other elements.
                        if (Path[Path.Length - 1].ItemType == GenesyNavigationItemType.Variable && Path.Length > 1)
                            throw new ArgumentException("Variable reference must compare only as first element of member access expression.");

                        break;
                }
            }
        }

        public override void ToString(IndentTextWriter builder, string format) {
            for (var i = 0; i < Path.Length; i++) {
                // Backslash separators match what Load accepts, so the text can be parsed back; a
                // looping step is written with a double backslash.
                if (i > 0) builder.Write(Path[i].ItemMode == GenesyNavigationItemMode.Loop ? "\\\\" : "\\");
                Path[i].ToString(builder, format);
            }
        }

        /// <summary>
        /// Steps are compared position by position with object.Equals, so two paths are equal only
        /// when they have the same length and pairwise equal steps.
        /// </summary>
        public override bool Equals(object obj) {
            var other = obj as GenesyNavigationReference;
            if (other == null) return false;
            if (Path.Length != other.Path.Length) return false;
            for (var i = 0; i < Path.Length; i++)
                if (!object.Equals(Path[i], other.Path[i])) return false;
            return true;
        }

        /// <summary>
        /// XOR of the step hashes ignores order, so reordered paths share a hash; Equals still
        /// tells them apart.
        /// </summary>
        public override int GetHashCode() {
            var result = 0;
            foreach (var id in Path)
                result ^= id.GetHashCode();
            return result;
        }

        /// <summary>
        /// The score comes from GenesyNodeQuery.Match applied to the whole path.
        /// </summary>
        public override int TypeCheck(INode sourceNode, CheckNodeFlags flags) {
            return GenesyNodeQuery.Match(sourceNode, Path, flags);
        }

        /// <summary>
        /// A reference with no path counts as constant; otherwise every step must be constant.
        /// </summary>
        public override bool IsCostant() {
            return Path == null || Path.All(a => a.IsCostant());
        }

        #endregion


    }
}
