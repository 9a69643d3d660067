/*
 * Implements the out instruction, which evaluates its expression list and sends the results to one
 * of three destinations. With a named target module, it obtains an output provider from the
 * service context, opens it with an optional string parameter and the language, writes each value
 * and then closes it. Otherwise, when the context has an output listener, the values are either
 * appended as children of the nodes a target reference resolves to, or passed to the listener. The
 * adopt and noadopt modifiers choose the parent disposition in both listener paths.
 */
using Genesy.Core.Expression;
using Genesy.Nodes;
using System;
using System.Linq;

namespace Genesy.Core
{
    public sealed class GenesyOut : GenesyElement
    {
        public GenesyExpression[] Expressions;
        public GenesyExpression TargetModuleParameter;
        public GenesyReference TargetNodes;
        public string Language;
        public string TargetModule;
        public GenesyOutModifier Modifiers;
                 
        /// <summary>
        /// Initializes the expressions, the target reference and the module parameter before the
        /// base element, skipping any that were not parsed.
        /// </summary>
        protected internal override void Initialize(GenesyElementInitFlags step)
        {
            if(Expressions != null)
            {
                foreach (var p in Expressions)
                    p.Initialize(step);
            }

            if (TargetNodes != null)
                TargetNodes.Initialize(step);

            if (TargetModuleParameter != null)
                TargetModuleParameter.Initialize(step);

            base.Initialize(step);
        }

        protected override void LoadChildren(ParserNet.DeriveNode node, GenesyParser parser)
        {
            switch ((GenesySymbol)node.SymbolId)
            {
                case GenesySymbol.OutLanguage:
                    // The language name is the text of the clause node's first child.
                    Language = node.Children[0].Text;
                    break;

                case GenesySymbol.OutTargetNode:
                    TargetNodes = parser.ParseReference( this, node.Children[0], GenesyParseReferenceMode.Auto);
                    break;               

                case GenesySymbol.ExpressionList:
                    Expressions = parser.ParseExpressionList(this, node);
                    break;

                case GenesySymbol.OutModifier:
                    switch (node.Text)
                    {
                        case "adopt":
                            Modifiers |= GenesyOutModifier.Adopt;
                            break;
                        case "noadopt":
                            Modifiers |= GenesyOutModifier.NoAdopt;
                            break;                        
                        default:
                            throw new NotSupportedException();
                    }
                    break;

                // The target clause may hold an identifier that names the module and an expression
                // for its parameter; other child symbols are ignored.
                case GenesySymbol.OutTarget:
                    foreach (var item in node.Children)
                    {
                        switch ((GenesySymbol)item.SymbolId)
                        {
                            case GenesySymbol.Expression:
                                TargetModuleParameter = parser.ParseExpression(this, item);
                                break;

                            case GenesySymbol.Identifier:
                                TargetModule = item.Text;
                                break;
                        }
                    }
                    break;

                default:
                    base.LoadChildren(node, parser);
                    break;
            }
        }

        protected override GenesyExecutionResult ExecuteWork(GenesyExecuteRequest request)
        {            
            // A non-empty module name takes precedence over both the output listener and any into
            // reference.
            if (!string.IsNullOrEmpty(TargetModule))
            {
                var p = Talnovia.ServiceModel.Context.Require<IGenesyOutputProvider>(TargetModule);

                if (p == null)
                    GenesyContext.Current.ExecutionControl.Exception(new GenesyRuntimeException( string.Format("'{0}' is an unknown output provider.", TargetModule)));


                object parameter = null;

                if (TargetModuleParameter != null)
                    parameter = TargetModuleParameter.Evaluate<string>();

                p.Open(parameter as string, Language);

                // Close runs in finally, so the provider is closed even when evaluating or writing
                // an expression throws.
                try
                {
                    foreach (var item in Expressions)
                    {
                        var result = item.Evaluate();
                        p.Write(result);
                    }
                }
                finally
                {
                    p.Close();
                }
            }
            else if (GenesyContext.Current.OutputListener != null)
            {
                // This branch is reached only when there is no module name but an output listener
                // is present; with neither, nothing is written.
                NodeParentDisposition disp;

                // Adopt wins if both modifiers were given, and with neither the default
                // disposition applies.
                if (IsAdopt)
                    disp = NodeParentDisposition.Adopt;
                else if (IsNoAdopt)
                    disp = NodeParentDisposition.NoAdopt;
                else
                    disp = NodeParentDisposition.Default;

                if (TargetNodes != null)
                {
                    // All expressions are evaluated and their nodes extracted into an array once,
                    // before the loops, so every resolved parent receives the same child nodes.
                    // For example, two parents and three children give six AppendChild calls.
                    var newChildren = GenesyCore.ExtractNodes(Expressions.Select(a=>a.Evaluate())).ToArray();

                    foreach (var parentNode in TargetNodes.ResolveNodes(GenesyResolveFlags.SimpleNameSingle))
                        foreach (var childNode in newChildren)
                            parentNode.AppendChild(childNode, disp);
                }
                else
                {
                    foreach (var item in Expressions)
                    {
                        object result = item.Evaluate();

                        // Null results are not sent to the listener.
                        if (result != null)
                            GenesyContext.Current.OutputListener.Out(result, disp);
                    }
                }
            }

            return GenesyExecutionResult.Normal;
        }

        public override void ToString(Nodes.IndentTextWriter result, string format)
        {
            result.Write("out ");

            if (IsAdopt)
                result.Write("adopt ");

            if (IsNoAdopt)
                result.Write("noadopt ");

            if (!string.IsNullOrEmpty(Language))
                result.Write("lang ").Write(Language).Write(" ");

            if (Expressions != null)
            {
                for (int i = 0; i < Expressions.Length; i++)
                {
                    if (i > 0)
                        result.Write(", ");
                    Expressions[i].ToString(result, format);
                }
            }

            // Writes the to clause with the module name and, when present, its parameter in
            // parentheses, as in to name(param).
            if (TargetModule != null)
            {
                result.Write(" to ").Write(TargetModule);                

                if (TargetModuleParameter != null)
                {
                    result.Write('(');
                    TargetModuleParameter.ToString(result, format);
                    result.Write(')');
                }
            }

            if (TargetNodes != null)
            {
                result.Write(" into ");
                TargetNodes.ToString(result, format);
            }

            if (format != "H")
                result.Write(';');
        }

        public override GenesyElementClass Class
        {
            get {  return GenesyElementClass.Instruction | GenesyElementClass.Element | GenesyElementClass.NoInline; }
        }

        public bool IsAdopt
        {
            get { return (Modifiers & GenesyOutModifier.Adopt) != GenesyOutModifier.None; }
        }

        public bool IsNoAdopt
        {
            get { return (Modifiers & GenesyOutModifier.NoAdopt) != GenesyOutModifier.None; }
        }
    }
}
