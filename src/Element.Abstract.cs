/*
 * Declares the core contracts of the element model. These include loading from a derive node with
 * a parser, supplying transforms, owned, named, taggable, inheritable, conditional and parametric
 * elements, execution hooks, input and output providers and listeners. It also declares the
 * classification enums and the language exception. Execution tracing goes through
 * IGenesyExecutionControl, whose paired members bracket documents, elements, expressions and
 * output.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Talnovia.ServiceModel;
using Genesy.Nodes;
using ParserNet;

namespace Genesy.Core
{
    public interface IGenesyParsable
    {
        void Load(DeriveNode node, GenesyParser parser);
    }

    public enum GenesyElementPlacement
    {
        None,
        Normal,
        Inline
    }

    public enum GenesyElementInitFlags
    {
        None = 0,
        ExpressionEvaluation = 1,
        Editor = 2
    }

    public interface IGenesyTransformProvider
    {
        IEnumerable<GenesyElementNodeTransform> Transforms();
    }

    public interface IGenesyNode : INode, IService
    {
        INodeComponentInstance SourceComponent { get; set; }
    }

    public interface IGenesyLocalElementContainer
    {
        IEnumerable<GenesyElement> LocalElements();
    }

    public interface IGenesyPropertyElement : ILanguageElement, IGenesyNodeValueProvider
    {
        bool IsParam { get; }
        GenesyReference Type { get; }
        Expression.GenesyExpression InitExpression { get; }
        GenesyIdentifier Identifier { get; }
    }

    public interface IGenesyParametricElement
    {
        GenesyFormalArgument[] GetFormalArguments();
        bool IsInstanceOnly { get; }
    }

    public interface IGenesyIneheritableElement : ILanguageElement
    {
        GenesyReference[] GetInheritTypes();
    }

    public interface IGenesyConditionalElement : ILanguageElement
    {
        public GenesyElementConditionType ConditionType { get; set; }

        public Expression.GenesyExpression Condition { get; set; }
    }

    public interface IGenesyTaggable : ITaggable
    {
        void RemoveTags(GenesyReference targetTag);
    }

    public interface IGenesyOwned
    {
        GenesyElement Owner { get; set; }
    }

    /// <summary>
    /// Hooks come in pairs: PreExecute/PostExecute per element, PreEvaluate/PostEvaluate per
    /// expression, BeginDocument/EndDocument and BeginOutput/EndOutput. PostEvaluate also receives
    /// the computed value.
    /// </summary>
    public interface IGenesyExecutionControl
    {
        void Break();
        IGenesyExecutionControl Clone();

        void DebugOut(object value);

        void PreExecute(GenesyElement element);

        void PostExecute(GenesyElement element);

        void PreEvaluate(Expression.GenesyExpression element);

        void PostEvaluate(Expression.GenesyExpression element, object value);

        void BeginDocument(GenesyDocument document);

        void EndDocument(GenesyDocument document);

        void Exception(Exception ex);

        void Output(IGenesyOutputListener outputListener, object value);

        void Message(GenesyMessageType messageType, string message);

        void BeginOutput(IGenesyOutputProvider provider);

        void EndOutput(IGenesyOutputProvider provider);

        /// <summary>
        /// ExecutionStatus can be set, so a holder can switch it between Executing, Error and
        /// Terminating. ExecutionMode can only be read.
        /// </summary>
        GenesyExecutionStatus ExecutionStatus { get; set; }

        GenesyExecutionMode ExecutionMode { get; }
    }

    public enum GenesyElementConditionType
    {
        None,
        Undefined,
        InsideContext,
        Custom
    }

    /// <summary>
    /// Every member is a single bit from 0x1 to 0x800, and there is no zero member. For example,
    /// Loop | Block is 0x30, and an unset value has no name.
    /// </summary>
    [Flags]
    public enum GenesyElementClass
    {
        Instruction = 0x1,
        Structure = 0x2,
        Definition = 0x4,
        ControlFlow = 0x8,
        Loop = 0x10,
        Block = 0x20,
        Element = 0x40,
        Feature = 0x80,
        Parameter = 0x100,
        Global = 0x200,
        Inline = 0x400,
        NoInline = 0x800
    }

    /// <summary>
    /// Modes combine as bits; for example, Debug | QueryOnly is 5.
    /// </summary>
    [Flags]
    public enum GenesyExecutionMode
    {
        None = 0,
        Debug = 0x1,
        NoParallelBox = 0x2,
        QueryOnly = 0x4
    }

    public enum CheckNodeFlags
    {
        None = 0,
        IgnoreArguments = 1
    }

    public interface IGenesyInputProvider : ICatalogable, INamed, IService
    {
        IEnumerable LoadInput(string settings, string language);
    }

    public interface IGenesyOutputProvider : ICatalogable, INamed, IService
    {
        void Open(string parameter, string language);
        void Close();
        void Write(object value);
        string OutputName { get; }
    }

    public interface IGenesyOutputListener
    {
        /// <summary>
        /// Callers that omit the disposition pass NodeParentDisposition.None.
        /// </summary>
        void Out(object value, NodeParentDisposition parentDispositon = NodeParentDisposition.None);
        /// <summary>
        /// The output type, its environment and its node can each be set on their own. Container
        /// can only be read.
        /// </summary>
        GenesyReference OutputType { get; set; }

        GenesyEnvironment OutputTypeEnvironment { get; set; }

        INode OutputTypeNode { get; set; }
        GenesyOutputReason OutputReason { get; set; }

        GenesyOutputContainer Container { get; }

        object ReturnValue { get; set; }
    }

    public interface IGenesyNamedElement : ILanguageElement
    {
        GenesyIdentifier Name { get; }
    }

    /// <summary>
    /// KeepTab and KeepNewLine are separate bits, so asking for both gives 3.
    /// </summary>
    [Flags]
    public enum ExtractTextFlags
    {
        None = 0,
        KeepTab = 1,
        KeepNewLine = 2
    }

    /// <summary>
    /// Neither constructor sets Position or FileName. Callers must assign these public fields after
    /// construction, or they keep their default values.
    /// </summary>
    [Serializable]
    public class GenesyLanguageException : Exception
    {
        public ParserNet.TextPositionInfo Position;
        public string FileName;

        public GenesyLanguageException()
        { }

        public GenesyLanguageException(string message)
            : base(message)
        { }
    }
}
