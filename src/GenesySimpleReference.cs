/*
 * Resolves a single identifier, optionally with arguments, first as a function and otherwise as
 * nodes looked up by name. The kind given at construction (SimpleType by default, plus
 * WithArguments when arguments exist) controls several things: whether the node-resolving methods
 * try a function first, whether the text form gets a # prefix, and how TypeCheck scores a node.
 * Identifiers may be dynamic; Initialize flags them so that ResolveIdentifiers can produce a copy
 * with the identifier evaluated to a static name.
 */
using Genesy.Core.Expression;
using ParserNet;
using System;
using System.Collections.Generic;
using System.Linq;
using Genesy.Nodes;
using static Genesy.Core.GenesyResolveFlags;
using System.Extension;

namespace Genesy.Core {
    public sealed class GenesySimpleReference : GenesyReference {
        /// <summary>
        /// Base kind set at construction; CalculateReferenceType adds WithArguments to it.
        /// </summary>
        GenesyReferenceType _type;

        public GenesyIdentifier Identifier;
        public GenesyArgument[] Arguments;

        public GenesySimpleReference() {
            _type = GenesyReferenceType.SimpleType;
        }

        public GenesySimpleReference(string name) {
            Identifier = new GenesyIdentifier() { Static = name };
            _type = GenesyReferenceType.SimpleType;
        }

        /// <summary>
        /// Sets the kind directly; with SimpleName the node-resolving methods try a function first.
        /// </summary>
        public GenesySimpleReference(GenesyReferenceType type, GenesyIdentifier identifier, GenesyArgument[] arguments) {
            Identifier = identifier;
            Arguments = arguments;
            _type = type;
        }

        public override string GetSimpleIdentifier() {
            return Identifier.Evaluate();
        }

        #region Resolver methods

        /// <summary>
        /// A function found by name is executed with the argument expressions. This lookup ignores
        /// IsSimpleName, unlike the node-resolving methods.
        /// </summary>
        protected override object ResolveWork(GenesyEnvironment environment, GenesyResolveFlags flags) {
            var function = GenesyCore.ResolveFunction(Identifier.Evaluate(), None);
            if (function != null)
                // execute function with arguments
                return GenesyCore.Execute(function, ExtractArguments(flags));
            // return nodes
            return ResolveNodesWork(environment, flags, out _);
        }

        /// <summary>
        /// Functions are tried only for SimpleName references, and a function result sets isFound
        /// to true. Otherwise isFound stays null, and the caller judges success from the returned
        /// node.
        /// </summary>
        protected override INode ResolveSingleNodeWork(GenesyEnvironment environment, GenesyResolveFlags flags, out bool? isFound) {
            var identifier = Identifier.Evaluate();
            // first execute functions
            if (IsSimpleName) {
                var function = GenesyCore.ResolveFunction(identifier, None);
                if (function != null) {
                    isFound = true;
                    return GenesyCore.ExtractSingleNode(GenesyCore.Execute(function, ExtractArguments(flags)));
                }
            }
            // otherwise search for nodes.
            isFound = null;
            return GenesyCore.ResolveSingleNode(identifier, ExtractArguments(flags));
        }

        protected override IEnumerable<INode> ResolveNodesWork(GenesyEnvironment environment, GenesyResolveFlags flags, out bool? isFound) {
            var identifier = Identifier.Evaluate();
            if (IsSimpleName) {
                var function = GenesyCore.ResolveFunction(identifier, None);
                // With SimpleNameSingle and no function, at most one node is looked up and
                // wrapped, so the sequence has zero or one item.
                if ((flags & SimpleNameSingle) != 0 && IsSimpleName && function == null) {
                    // it's a simple name and none function was resolved, 
                    var resultNode = ResolveSingleNodeWork(environment, flags, out isFound);
                    if (resultNode == null)
                        return Enumerable.Empty<INode>();
                    return SingleEnumerable.Create(resultNode);
                } else {
                    // first execute functions
                    if (function != null) {
                        isFound = true;
                        return GenesyCore.ExtractNodes(GenesyCore.Execute(function, ExtractArguments(flags)));
                    }
                }
            }
            // otherwise search for nodes.
            isFound = null;
            return GenesyCore.ResolveNodes(identifier, ExtractArguments(flags));
        }

        /// <summary>
        /// Any non-null argument array, even an empty one, adds WithArguments.
        /// </summary>
        protected override GenesyReferenceType CalculateReferenceType() {
            var result = _type;
            if (Arguments != null)
                result |= GenesyReferenceType.WithArguments;
            return result;
        }

        #endregion

        public override void Load(DeriveNode node, GenesyParser parser) {
            _parseNode = node;
            foreach (var subNode in node.Children) {
                switch ((GenesySymbol)subNode.SymbolId) {
                    case GenesySymbol.Identifier:
                        Identifier = parser.ParseIdentifier(Owner, subNode);
                        break;
                }
            }
        }

        public override void Initialize(GenesyElementInitFlags step) {
            // In editor mode a missing identifier becomes an empty static one, so the following
            // check can read it.
            if (Identifier == null && (step & GenesyElementInitFlags.Editor) != 0) {
                Identifier = new GenesyIdentifier();
                Identifier.Static = "";
            }
            if (Identifier.Dynamic != null) {
                Flags |= GenesyReferenceFlags.DynamicIdentifiers;
                Identifier.Dynamic.Initialize(step);
            }
            if (Arguments != null)
                foreach (var arg in Arguments)
                    arg.Expression.Initialize(step);
        }

        public override void ToString(IndentTextWriter builder, string format) {
            if (IsSimpleType) builder.Write("#");
            builder.Write(Identifier.ToString());
            if (Arguments != null) {
                builder.Write("(");
                for (var i = 0; i < Arguments.Length; i++) {
                    if (i > 0) builder.Write(", ");
                    if (Arguments[i].IsReference) builder.Write("ref ");
                    Arguments[i].Expression.ToString(builder, format);
                }
                builder.Write(")");
            }
        }

        /// <summary>
        /// The score is 49 minus the distance clamped to 49. An exact name match gives 49, a type
        /// match at level 3 gives 46 and a level of 60 gives 0, while no match gives -1. Only
        /// SimpleType references look at types.
        /// </summary>
        public override int TypeCheck(INode sourceNode, CheckNodeFlags flags) {
            var identifier = Identifier.Evaluate();
            var distance = -1;
            if (sourceNode.Name == identifier)
                distance = 0;
            else if (IsSimpleType) {
                var type = sourceNode.Types().FirstOrDefault(a => a.Name == identifier);
                if (type != null)
                    distance = type.Level;
            }
            if (distance != -1)
                return (50 - Math.Min(49, distance)) - 1;
            return distance;
        }

        /// <summary>
        /// Called only when DynamicIdentifiers is set, so the XOR clears it. The copy keeps the
        /// kind and shares the argument array but holds the evaluated name.
        /// </summary>
        protected override GenesyReference ResolveIdentifiersWork() {
            return new GenesySimpleReference(_type, null, Arguments) {
                Flags = Flags ^ GenesyReferenceFlags.DynamicIdentifiers,
                Identifier = new GenesyIdentifier() { Static = Identifier.Evaluate() }
            };
        }


        /// <summary>
        /// Returns null when there are no arguments or NoArguments is requested, so the callee
        /// receives no argument list.
        /// </summary>
        public GenesyExpression[] ExtractArguments(GenesyResolveFlags flags) {
            if (Arguments == null || (flags & NoArguments) != 0)
                return null;
            return Arguments.Select(a => a.Expression).ToArray();
        }

        /// <summary>
        /// Constant only when the dynamic identifier, if present, and every argument expression are
        /// constant.
        /// </summary>
        public override bool IsCostant() {
            if (Identifier.Dynamic != null && !Identifier.Dynamic.IsCostant())
                return false;
            if (Arguments != null)
                return Arguments.All(a => a.Expression.IsCostant());
            return true;
        }
    }
}
