/*
 * Implements the prop element, a container that declares a named property with an optional param
 * modifier, type reference and initial expression. Initialize decides the value type and adds
 * param properties to the enclosing define as formal arguments; it must run before execution. At
 * run time, when it is not the context element, it registers itself with a context snapshot on the
 * active block's output element node. As the context element, it computes the node's value and
 * then runs its content.
 */
using Genesy.Core.Expression;
using Genesy.Nodes;
using ParserNet;
using System;

namespace Genesy.Core
{
    public sealed class GenesyProperty : GenesyContainer, IGenesyPropertyElement, IGenesyNamedElement
    {
        public GenesyPropertyModifier Modifiers;

        protected override GenesyExecutionResult ExecuteWork(GenesyExecuteRequest request)
        {
            if (GenesyContext.Current.ContextElement == this)
            {
                object value = null;

                // A param takes its value from the parameter passed under its name, and the init
                // expression acts only as a default when that value is null. A non-param always
                // uses the init expression.
                if (IsParam)
                    value = GenesyContext.Current.GetParameterValue(Identifier.Static);

                if (InitExpression != null)
                {
                    if (!IsParam || value == null)
                        value = InitExpression.Evaluate();
                }

                // A null result leaves the context node's value unchanged.
                if (value != null)
                    GenesyContext.Current.ContextNode.Value = value;

                return base.ExecuteWork(request);
            }
            else
            {
                var runtimeNode = GenesyContext.Current.ActiveBlock.OutputNode as GenesyElementNode;

                if (runtimeNode != null)
                    runtimeNode.AppendProperty(this, GenesyContext.Current.CreateSnapshot(null, null, GenesyContextSnapeshotFlags.None));
            }

            return GenesyExecutionResult.Normal;
        }   

        protected internal override void Initialize(GenesyElementInitFlags step)
        {
            if (InitExpression != null)
            {
                InitExpression.Initialize(step);
                // The init expression is marked as a debug break point after it has been
                // initialized.
                InitExpression.Flags |= GenesyExpressionFlags.DebugBreak;
            }

            // Content makes the property node-valued. Otherwise, an init expression or the param
            // modifier makes it component-valued. With none of these, the value type is left
            // unchanged.
            if (Content.Count > 0)
                ValueType = GenesyNodeValueType.Node;
            else if( InitExpression != null || IsParam)
                ValueType = GenesyNodeValueType.Componet;

            // In editor mode, a missing identifier is replaced by one with an empty static name,
            // so the later steps can run.
            if (Identifier == null && (step & GenesyElementInitFlags.Editor) != 0)
                Identifier = new GenesyIdentifier { Static = "" };

            // A param needs a static name, because that name becomes the formal argument's name.
            if (Identifier.Static == null && IsParam)
                throw new GenesySemanticException("Dynamic identifier is not supported with param elements.", this);

            Identifier.Initialize(step);

            if (IsParam)
            {
                var ownerDefinition = Parent as GenesyDefine;

                if (ownerDefinition == null)
                    throw new GenesySemanticException("Parametric elements can appear only inside a 'define' element.", this);

                // The define's formal argument array grows by one for each param, so arguments
                // follow the order in which the param properties are initialized. For example, two
                // params give a two-element array.
                System.Array.Resize(ref ownerDefinition.FormalArguments, ownerDefinition.FormalArguments == null ? 1 : ownerDefinition.FormalArguments.Length +1);
                ownerDefinition.FormalArguments[ownerDefinition.FormalArguments.Length - 1] = new GenesyFormalArgument { Name = this.Identifier.Static, Type = Type };
            }

            base.Initialize(step);
        }

        public override GenesyElementClass Class
        {
            get { return GenesyElementClass.Structure | GenesyElementClass.Definition | GenesyElementClass.Inline; }
        }

        protected override void LoadChildren(ParserNet.DeriveNode node, GenesyParser parser)
        {
            switch ((GenesySymbol)node.SymbolId)
            {
                case GenesySymbol.PropertyModifier:
                    // Only the param keyword is accepted, and it replaces any earlier modifiers
                    // instead of being combined with them.
                    if (node.Text == "param")
                        Modifiers = GenesyPropertyModifier.Param;
                    else
                        throw new NotSupportedException();
                    break;

                case GenesySymbol.Identifier:
                    Identifier = parser.ParseIdentifier(this, node);
                    break;

                case GenesySymbol.Expression:
                    InitExpression = parser.ParseExpression(this, node);
                    break;

                case GenesySymbol.ElementReference:
                    Type = parser.ParseReference(this, node, GenesyParseReferenceMode.Type);
                    break;

                default:
                    base.LoadChildren(node, parser);
                    break;
            }
        }

        public override void ToString(IndentTextWriter result, string format)
        {
            result.Write("prop ");

            if (IsParam)
                result.Write("param ");

            result.Write(Identifier);

            if (Type != null)
                result.Write(" : ").Write(Type);

            if (InitExpression != null)
            {
                result.Write(" = ");
                InitExpression.ToString(result, format);

                // The semicolon is written only after an init expression; without one, the body
                // block is formatted instead.
                if (format != "H")
                    result.Write(';');
            }
            else
                FormatBlock(result, format, false);
        }


        GenesyIdentifier IGenesyNamedElement.Name
        {
            get { return Identifier; }
        }

        public bool IsParam
        {
            get { return (Modifiers & GenesyPropertyModifier.Param) != GenesyPropertyModifier.None; }
        }

        public GenesyReference Type { get; set; }

        public GenesyExpression InitExpression { get; set; }

        public GenesyIdentifier Identifier { get; set; }
    }
}
