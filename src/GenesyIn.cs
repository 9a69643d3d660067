/*
 * Brings outside input into the run in one of three ways. With no source module, each listed
 * expression is evaluated and every node extracted from its value is imported. With a source
 * module, the input provider registered under that name loads input, given the evaluated parameter
 * and the language. That input is either stored whole in a named parameter or walked item by item:
 * each document runs inside its own block, and the child nodes of any other node go to the current
 * output listener. "once" records document paths in the context's LoadedInputs.
 */
using Talnovia.ServiceModel;
using Genesy.Core.Expression;
using Genesy.Nodes;
using ParserNet;
using System;
using System.Collections;
using System.IO;
using System.Linq;

namespace Genesy.Core
{
    public sealed class GenesyIn : GenesyElement
    {
        /// <summary>
        /// Optional argument for the provider, written in parentheses after the module name.
        /// </summary>
        public GenesyExpression SourceModuleParameter;
        /// <summary>
        /// Name of the input provider; null or empty selects the expression-list form.
        /// </summary>
        public string SourceModule;
        /// <summary>
        /// Set to "Genesy" by Initialize when empty, so ToString then always writes a "lang"
        /// clause.
        /// </summary>
        public string Language;
        /// <summary>
        /// Parameter name with its leading character removed; ToString writes it back after "as $".
        /// </summary>
        public string Identifier;
        public GenesyInModifier Modifiers;
        /// <summary>
        /// Read by ExecuteWork only when no source module is given. Null entries are skipped by
        /// Initialize.
        /// </summary>
        public GenesyExpression[] Expressions;

        protected override void LoadChildren(DeriveNode node, GenesyParser parser)
        {
            switch ((GenesySymbol)node.SymbolId)
            {
                case GenesySymbol.InModifier:
                    {
                        // "once" is the only accepted modifier; any other text throws while
                        // loading.
                        if (node.Text == "once")
                        {
                            Modifiers |= GenesyInModifier.Once;
                        }
                        else
                        {
                            throw new NotSupportedException();
                        }
                        break;
                    }

                case GenesySymbol.Identifier:
                    {
                        SourceModule = node.Text;
                        break;
                    }

                case GenesySymbol.ExpressionList:
                    {
                        Expressions = parser.ParseExpressionList(this, node, GenesyParseExpressionFlags.None);
                        break;
                    }

                case GenesySymbol.Expression:
                    {
                        SourceModuleParameter = parser.ParseExpression(this, node, GenesyParseExpressionFlags.None);
                        break;
                    }

                case GenesySymbol.InLanguage:
                    {
                        // The language name and the identifier are read from the first child of
                        // their nodes, not from the node text itself.
                        Language = node.Children[0].Text;
                        break;
                    }

                case GenesySymbol.InIdentifier:
                    {
                        Identifier = node.Children[0].Text.Substring(1);
                        break;
                    }

                default:
                    {
                        base.LoadChildren(node, parser);

                        break;
                    }
            }
        }

        protected internal override void Initialize(GenesyElementInitFlags step)
        {
            if (SourceModuleParameter != null)
            {
                SourceModuleParameter.Initialize(step);
            }
            if (String.IsNullOrEmpty(Language))
            {
                Language = "Genesy";
            }
            if (Expressions != null)
            {
                foreach (var e in Expressions)
                {
                    if (e != null)
                    {
                        e.Initialize(step);
                    }
                }
            }
            base.Initialize(step);
        }

        public IEnumerable LoadInput()
        {
            // The provider is looked up by the module name through Context.Require.
            var provider = Context.Require<IGenesyInputProvider>(SourceModule);
            if (provider == null)
            {
                GenesyContext.Current.ExecutionControl.Exception(new GenesyRuntimeException(string.Format("'{0}' is an unknown input provider.", SourceModule)));
            }
            // The parameter expression is evaluated as a string and passed with the language to
            // the provider; without one the provider gets null.
            var param = SourceModuleParameter?.Evaluate<string>();
            return provider.LoadInput(param, Language);
        }

        protected override GenesyExecutionResult ExecuteWork(GenesyExecuteRequest request)
        {
            if (String.IsNullOrEmpty(SourceModule))
            {
                // Each expression's value may yield any number of nodes, and all of them are
                // imported in order.
                foreach (var expr in Expressions)
                {
                    foreach (var node in GenesyCore.ExtractNodes(expr.Evaluate()))
                    {
                        node.Import();
                    }
                }
            }
            else
            {
                if (!String.IsNullOrEmpty(Identifier))
                {
                    // With a name, the loaded input is stored as it is, without being enumerated,
                    // and "once" has no effect.
                    var input = LoadInput();
                    GenesyContext.Current.SetParameterValue(Identifier, null, input, GenesyParameterFlags.None, GenesyParameterCreation.CreateAlways);
                }
                else
                {
                    foreach (var item in LoadInput())
                    {
                        // Document items are executed. Other items are checked for INode, and an
                        // item that is neither is skipped.
                        var doc = item.Require<GenesyDocument>();
                        if (doc != null)
                        {
                            // "once" compares the full path in lowercase, so paths differing only
                            // by letter case count as the same input; a text input has no path
                            // and always loads.
                            if (IsOnce && doc.FileName != null)
                            {
                                var fullPath = Path.GetFullPath(doc.FileName).ToLower();
                                if (GenesyContext.Current.LoadedInputs.Contains(fullPath))
                                {
                                    // An input already loaded is skipped; the items left in the
                                    // sequence still load.
                                    continue;
                                }
                                else
                                {
                                    GenesyContext.Current.LoadedInputs.Add(fullPath);
                                }
                            }
                            // Each document runs in a block of its own. Its result is ignored, and
                            // the instruction still returns Normal.
                            using (GenesyContext.Current.BeginBlock(doc))
                            {
                                doc.Execute(request);
                            }
                        }
                        else
                        {
                            var inputNode = item.Require<INode>();
                            if (inputNode != null)
                            {
                                foreach (var child in inputNode.ChildNodes())
                                {
                                    // Child nodes are written one by one to the current output
                                    // listener with NodeParentDisposition.None.
                                    GenesyContext.Current.OutputListener.Out(child, NodeParentDisposition.None);
                                }
                            }
                        }
                    }
                }
            }
            return GenesyExecutionResult.Normal;
        }

        public override void ToString(IndentTextWriter result, string format)
        {
            result.Write("in ");
            if (IsOnce)
            {
                result.Write("once ");
            }
            if (!String.IsNullOrEmpty(Language))
            {
                result.Write("lang ").Write(Language).Write(" ");
            }
            if (!String.IsNullOrEmpty(SourceModule))
            {
                result.Write(SourceModule);
                if (SourceModuleParameter != null)
                {
                    result.Write('(');
                    SourceModuleParameter.ToString(result, format);
                    result.Write(')');
                }
                if (!String.IsNullOrEmpty(Identifier))
                {
                    result.Write(" as $").Write(Identifier);
                }
            }
            else if (Expressions != null)
            {
                // The comma-separated expression list is written only when there is no source
                // module, matching the branch ExecuteWork takes.
                for (int i = 0; i < Expressions.Length; i++)
                {
                    if (i > 0)
                    {
                        result.Write(", ");
                    }
                    Expressions[i].ToString(result, format);
                }
            }
            if (format != "H") { result.Write(';'); }
        }

        public bool IsOnce
        {
            get
            {
                return (Modifiers & GenesyInModifier.Once) != 0;
            }
        }

        public override GenesyElementClass Class
        {
            get
            {
                return GenesyElementClass.Instruction | GenesyElementClass.Element | GenesyElementClass.Global;
            }
        }
    }
}
