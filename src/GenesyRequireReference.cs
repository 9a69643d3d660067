/*
 * Resolves a require reference by looking up a global mapping under its evaluated identifier. When
 * the reference was parsed with a create-instance part, it instantiates the mapped nodes with the
 * evaluated arguments. Load fills the identifier, the arguments and the CreateInstance flag from
 * the parse tree, and ToString renders require Name(args). Type checking compares the resolved
 * node with the candidate, and the reference is never treated as constant.
 */
using Genesy.Core.Expression;
using Genesy.Nodes;
using ParserNet;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Extension;

namespace Genesy.Core {
    public class GenesyRequireReference : GenesyReference {
        public GenesyIdentifier Identifier;
        public GenesyArgument[] Arguments;

        /// <summary>
        /// A CreateInstance symbol sets the flag and, when it has children, re-enters Load on it so
        /// the TypeName and ArgumentList nested under it are read. TypeName takes its first child
        /// as the identifier.
        /// </summary>
        public override void Load(DeriveNode node, GenesyParser parser) {
            _parseNode = node;
            foreach (var subnode in node.Children) {
                switch ((GenesySymbol)subnode.SymbolId) {
                    case GenesySymbol.CreateInstance:
                        Flags |= GenesyReferenceFlags.CreateInstance;
                        if (subnode.Children.Count > 0)
                            Load(subnode, parser);
                        break;

                    case GenesySymbol.TypeName:
                        Identifier = parser.ParseIdentifier(Owner, subnode.Children[0]);
                        break;

                    case GenesySymbol.ArgumentList:
                        Arguments = parser.ParseArgumentList(Owner, subnode);
                        break;
                }
            }
        }

        public override void Initialize(GenesyElementInitFlags step) {
            Identifier?.Initialize(step);
        }

        /// <summary>
        /// Parentheses appear only with the CreateInstance flag, even when there are no arguments,
        /// giving require Name().
        /// </summary>
        public override void ToString(IndentTextWriter builder, string format) {
            builder.Write("require ");
            builder.Write(Identifier.ToString());
            if ((Flags & GenesyReferenceFlags.CreateInstance) != 0) {
                builder.Write("(");
                if (Arguments != null)
                    for (var i = 0; i < Arguments.Length; i++) {
                        if (i > 0) builder.Write(", ");
                        Arguments[i].Expression.ToString(builder, format);
                    }
                builder.Write(")");
            }
        }

        /// <summary>
        /// Resolves in the current context with default flags, so a failed lookup is reported as
        /// not optional. The score is 0 on an exact match and -1 otherwise.
        /// </summary>
        public override int TypeCheck(INode sourceNode, CheckNodeFlags flags) {
            if (!object.Equals(ResolveSingleNode(), sourceNode))
                return -1;
            return 0;
        }

        public override bool IsCostant() {
            return false;
        }

        protected override GenesyReference ResolveIdentifiersWork() {
            // A static identifier needs no rebuild; otherwise the copy holds the evaluated name,
            // with the same flags and arguments.
            if (Identifier.Static != null)
                return this;
            return new GenesyRequireReference() {
                Flags = Flags,
                Identifier = new GenesyIdentifier() { Static = Identifier.Evaluate() },
                Arguments = Arguments
            };
        }

        protected override IEnumerable<INode> ResolveNodesWork(GenesyEnvironment environment, GenesyResolveFlags flags, out bool? isFound) {
            isFound = null;
            return GenesyCore.ExtractNodes(ResolveWork(environment, flags));
        }

        protected override INode ResolveSingleNodeWork(GenesyEnvironment environment, GenesyResolveFlags flags, out bool? isFound) {
            isFound = null;
            return GenesyCore.ExtractSingleNode(ResolveWork(environment, flags));
        }

        /// <summary>
        /// The raw mapping is returned when CreateInstance is unset or when the mapping or its
        /// value is null. Otherwise the arguments are evaluated through LoadArguments and a new
        /// instance is built from the mapped nodes.
        /// </summary>
        protected override object ResolveWork(GenesyEnvironment environment, GenesyResolveFlags flags) {
            var result = GenesyContext.Current.GetGlobalMapping(Identifier.Evaluate());
            if ((Flags & GenesyReferenceFlags.CreateInstance) != 0) {
                object[] arguments = null;
                if (Arguments != null)
                    arguments = GenesyCore.LoadArguments(Arguments.Select(a => a.Expression).ToArray());
                if (result != null) {
                    var value = GenesyCore.ExtractValue(result);
                    if (value != null)
                        return NodeQuery.CreateInstance(GenesyCore.ExtractNodes(value), arguments);
                }
            }
            return result;
        }
    }
}
