/*
 * Base class for every element of a Genesy program: it holds the parent link, the parse node and a
 * global document order. Load stores the parse node and passes each child to LoadChildren, which
 * subclasses override and which by default recurses into nodes it does not recognize. Initialize
 * checks the element's scope and assigns its order. Execute wraps the subclass's ExecuteWork with
 * a status check, tracking of the active instruction, pre- and post-execution hooks, instruction
 * counting and exception reporting. In query-only mode it skips all of that bookkeeping.
 * FindAncestorContainer gives subclasses a scoped lookup up the parent chain.
 */
using System;
using System.Linq;
using System.IO;

using Genesy.Nodes;

using ParserNet;
using Parser.Text;
using Talnovia.ServiceModel;

namespace Genesy.Core
{
   public abstract class GenesyElement : ILeaf<GenesyElement>, IGenesyParsable, IServiceRequestHandler, ILanguageElement, IFormattable
   {
      #region Private Fields
      /// <summary>
      /// One counter shared by every element of every document; the Interlocked update keeps the
      /// numbers unique across threads.
      /// </summary>
      private static Int32 _elementCount = 0;
      #endregion
      #region Protected Fields
      protected DeriveNode _parseNode;
      protected Boolean _isInit = false;
      #endregion

      #region Public Fields
      public GenesyContainer Parent;
      public Int32 DocumentOrder;
      public GenesyElementPlacement Placement;
      #endregion
      #region Constructors
      public GenesyElement()
      {
         Placement = GenesyElementPlacement.Normal;
      }
      #endregion
      #region ILanguageElement Members
      String ILanguageElement.LanguageName
      {
         get
         {
            return "Genesy";
         }
      }
      #endregion
      #region IGenesyParsable Members
      public DeriveNode ParseNode
      {
         get { return _parseNode; }
      }
      GenesyElement ILeaf<GenesyElement>.Parent
      {
         get
         {
            return Parent;
         }
      }
      #endregion
      #region Methods
      public GenesyExecutionResult Execute(GenesyExecuteRequest request = GenesyExecuteRequest.None)
      {
         // Any status other than Executing stops the run here; ExecuteWork is not called.
         if (GenesyContext.Current.ExecutionControl.ExecutionStatus != GenesyExecutionStatus.Executing)
            return GenesyExecutionResult.Error;
         if (GenesyContext.Current.ExecutionControl.ExecutionMode == GenesyExecutionMode.QueryOnly)
            return ExecuteWork(request);

         // The previous active instruction is saved and restored in finally, so when one element
         // runs another, the outer one becomes active again afterwards.
         GenesyElement active = GenesyContext.Current.ActiveInstruction;
         GenesyContext.Current.ActiveInstruction = this;

         GenesyContext.Current.ExecutionControl.PreExecute(this);
         GenesyContext.Current.Stats.InstructionCount++;

         try
         {
            return ExecuteWork(request);
         }
         catch (Exception x)
         {
            // An exception is reported to the execution control and turned into an Error result
            // instead of being rethrown.
            GenesyContext.Current.ExecutionControl.Exception(x);
            return GenesyExecutionResult.Error;
         }
         finally
         {
            GenesyContext.Current.ExecutionControl.PostExecute(this);
            GenesyContext.Current.ActiveInstruction = active;
         }
      }
      public virtual void Load(DeriveNode node, GenesyParser parser)
      {
         _parseNode = node;
         foreach (DeriveNode child in node.Children)
            LoadChildren(child, parser);
      }
      protected virtual void LoadChildren(DeriveNode node, GenesyParser parser)
      {
         // Nodes that a subclass does not handle are flattened: their children go through
         // LoadChildren in turn.
         foreach (DeriveNode child in node.Children)
            LoadChildren(child, parser);
      }
      protected internal virtual void Initialize(GenesyElementInitFlags step)
      {
         // Instructions placed directly in a document are rejected unless their class includes
         // Global or the step is an expression evaluation.
         if (Parent is GenesyDocument && (Class & GenesyElementClass.Instruction) != 0
            && (Class & GenesyElementClass.Global) == 0 && (step & GenesyElementInitFlags.ExpressionEvaluation) == 0)
            throw new GenesySemanticException("Instruction cannot be declared in document scope.", this);
         // Increment returns the new value, so subtracting one numbers the first element 0.
         DocumentOrder = System.Threading.Interlocked.Increment(ref _elementCount) - 1;
         _isInit = true;
      }
      protected internal T FindAncestorContainer<T>() where T : class
      {
         GenesyElement contain = Parent;
         while (contain != null)
         {
            // A block without an owner expression is replaced by its owner before the test. The
            // test comes before the container check, so the first ancestor that is not a
            // local-element container can still match; only the search past it stops.
            if (contain is GenesyBlock && ((GenesyBlock)contain).OwnerExpression == null)
               contain = ((GenesyBlock)contain).Owner;
            if (contain is T)
               return (T)(Object)contain;
            if (!(contain is IGenesyLocalElementContainer))
               return null;
            contain = contain.Parent;
         }
         return null;
      }
      #endregion

      #region Object Members
      public sealed override String ToString()
      {
         return ToString(String.Empty, null);
      }
      public String ToString(String format, IFormatProvider formatProvider)
      {
         StringWriter output = new StringWriter();
         IndentTextWriter writer = new IndentTextWriter(output);

         ToString(writer, format);
         return writer.Writer.ToString();
      }
      #endregion
      #region IServiceRequestHandler Members
      /// <summary>
      /// Implements standard service resolution for Container and container content
      /// </summary>
      public Object RequireLocal(IServiceRequest request)
      {
         if (request.MatchService(this.GetType()))
            return this;
         // A request for the document type returns the first GenesyDocument among this element's
         // ancestors, or null.
         if (request.MatchService(typeof(GenesyDocument)))
            return this.Ancestor<GenesyElement>().OfType<GenesyDocument>().FirstOrDefault();
         return null;
      }
      #endregion

      #region IServiceProvider Members

      public System.Collections.Generic.IEnumerable<ServiceInfo> Services()
      {
         throw new NotSupportedException();
      }

      public System.Collections.Generic.IEnumerable<object> Services(Type serviceType)
      {
         throw new NotSupportedException();
      }

      public object GetService(Type serviceType)
      {
         throw new NotSupportedException();
      }
      #endregion

      public abstract void ToString(IndentTextWriter result, String format);
      protected abstract GenesyExecutionResult ExecuteWork(GenesyExecuteRequest request);

      public abstract GenesyElementClass Class { get; }
   }
}
