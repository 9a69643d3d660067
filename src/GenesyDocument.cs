/*
 * Root element of one parsed source file and the entry point for running it. Load stores the file
 * name, builds the element tree from the parser's root, then initializes it. Execute installs a
 * new GenesyContext as current, registers the system types as global resolvers, and runs the
 * document's own elements in a new scope before calling the supplied action. ExecuteFunction uses
 * that same path to resolve a named function and call it. The context is disposed and cleared on
 * every exit from Execute. The async variants run the same synchronous code inside Task.Run.
 */
using System;
using System.Threading.Tasks;

using Genesy.Core.Expression;
using Genesy.Nodes;

namespace Genesy.Core
{
   /// <summary>
   /// Basic object for expressing document informations
   /// </summary>
   public sealed class GenesyDocument : GenesyContainer, IParseResult
   {
      public String FileName;

      #region Constructors
      public GenesyDocument()
      { }
      #endregion
      #region Public Methods
      public void Load(GenesyParser parser, String fileName, GenesyElementInitFlags initFlags)
      {
         FileName = fileName;
         Load(parser.ParseRoot, parser);
         // Initialization has to follow Load, because it works on the children that Load has just
         // created.
         Initialize(initFlags);
      }
      public async Task ExecuteFunctionAsync(IGenesyExecutionControl executionControl, String functionName = "Main", params String[] arguments)
      {
         await Task.Run(() => ExecuteFunction(executionControl, functionName, arguments));
      }
      public void ExecuteFunction(IGenesyExecutionControl executionControl, String functionName = "Main", params String[] arguments)
      {
         Execute(executionControl, () =>
         {
            IGenesyFunction main = ((IGenesyFunctionResolver)GenesyContext.Current.ContextNode).ResolveFunction(functionName, GenesyContext.Current.ContextNode);
            // The exception is reported to the execution control, and the run stops here even when
            // the control does not throw it.
            if (main == null)
            {
               GenesyContext.Current.ExecutionControl.Exception(new GenesyRuntimeException($"Invalid entry point, execution aborted: '{functionName}' function not defined."));
               return;
            }

            // The string array is used as an object array through array covariance.
            Object[] args = arguments;
            GenesyCore.Execute(main, null, args);
         });
      }
      public async Task ExecuteAsync(IGenesyExecutionControl executionControl, Action action, GenesyContextFlags flags = GenesyContextFlags.None)
      {
         await Task.Run(() => Execute(executionControl, action, flags));
      }
      public void Execute(IGenesyExecutionControl executionControl, Action action, GenesyContextFlags flags = GenesyContextFlags.None)
      {
         GenesyContext.Current = new GenesyContext();
         // The system types resolve globally, as if the script declared them. Their nodes are
         // built here, because a node loads its components within the current context.
         GenesyContext.Current.AppendGlobalResolver(new GenesyStaticNodeResolver(GenesyCore.SystemTypes.Select(name => new GenesyElementNode(GenesyCore.CreateSystemTypeDefine(name), new GenesyEnvironment(), null))));
         GenesyContext.Current.Flags = flags;
         GenesyContext.Current.ExecutionControl = executionControl;

         try
         {
            GenesyContext.Current.ExecutionControl.BeginDocument(this);
            GenesyElementNode document = new GenesyElementNode(this, new GenesyEnvironment(), null);
            using (GenesyContext.Current.BeginBlock(document, this, null, GenesyContextBlockFlags.NewScope))
            {
               GenesyContext.Current.OutputListener = GenesyCore.CreateOutputListener(document, null, null, null, GenesyOutputReason.None);
               // If the document's own elements do not finish normally, the action is skipped and
               // EndDocument is not called, but the finally block still disposes the context.
               if (Execute(GenesyExecuteRequest.Execute) != GenesyExecutionResult.Normal)
                  return;
               action();
            }
            GenesyContext.Current.ExecutionControl.EndDocument(this);
         }
         finally
         {
            GenesyContext.Current.Dispose();
            GenesyContext.Current = null;
         }
      }
      public override void ToString(IndentTextWriter result, String format)
      {
         // Format "F" writes every element, on separate lines, with a blank line before each
         // definition except the first. Any other format writes only "doc(FileName)".
         if (format == "F")
         {
            for (Int32 i = 0; i < Content.Count; i++)
            {
               if (i > 0 && (Content[i].Class & GenesyElementClass.Definition) != 0)
                  result.WriteLine();
               Content[i].ToString(result, format);
               if (i < Content.Count - 1)
                  result.WriteLine();
            }
         }
         else
            result.WriteFormat("doc({0})", FileName);
      }
      #endregion
      #region IParseResult Members
      public Boolean IsPartial { get; set; }
      #endregion

      public override GenesyElementClass Class
      {
         get 
         {
            return GenesyElementClass.Block | GenesyElementClass.Element;
         }
      }
   }
}
