/*
 * Reads a named parameter from the current context: every resolve path goes through
 * GetParameterValue for the identifier, and the node forms extract nodes from that value. Both
 * node forms report isFound as true, so the base class never reports a failure for a missing
 * value. The reference is always of Variable kind, written as $name, never constant and returned
 * unchanged by ResolveIdentifiers.
 */
using Genesy.Core.Expression;
using Genesy.Nodes;
using ParserNet;
using System;
using System.Collections.Generic;
using static Genesy.Core.GenesyResolveFlags;

namespace Genesy.Core {
    public class GenesyVariableReference : GenesyReference {
        public string Identifier;

        public GenesyVariableReference(string identifier) {
            Identifier = identifier;
        }

        protected override GenesyReferenceType CalculateReferenceType() {
            return GenesyReferenceType.Variable;
        }

        /// <summary>
        /// Nothing to parse, because the identifier comes from the constructor.
        /// </summary>
        public override void Load(DeriveNode node, GenesyParser parser) {

        }

        public override void Initialize(GenesyElementInitFlags step) {
            // no action
        }

        public override void ToString(IndentTextWriter builder, string format) {
            builder.Write('$').Write(Identifier);
        }

        /// <summary>
        /// Variables cannot be scored against nodes; callers get NotSupportedException.
        /// </summary>
        public override int TypeCheck(INode sourceNode, CheckNodeFlags flags) {
            throw new NotSupportedException();
        }

        public override bool IsCostant() {
            return false;
        }

        protected override GenesyReference ResolveIdentifiersWork() {
            return this;
        }

        protected override object ResolveWork(GenesyEnvironment environment, GenesyResolveFlags flags) {
            return GenesyContext.Current.GetParameterValue(Identifier);
        }

        protected override IEnumerable<INode> ResolveNodesWork(GenesyEnvironment environment, GenesyResolveFlags flags, out bool? isFound) {
            isFound = true;
            return GenesyCore.ExtractNodes(ResolveWork(environment, flags));
        }

        protected override INode ResolveSingleNodeWork(GenesyEnvironment environment, GenesyResolveFlags flags, out bool? isFound) {
            isFound = true;
            return GenesyCore.ExtractSingleNode(ResolveWork(environment, flags));
        }

    }
}
