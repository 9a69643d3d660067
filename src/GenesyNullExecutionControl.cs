/*
 * Execution control that ignores breaks, debug output, messages, output and the evaluation hooks.
 * It still tracks status, setting Executing when a document begins and Error when an exception is
 * reported. Every reported exception is rethrown with its original stack trace. Debug mode is
 * chosen once, at construction, from whether a debugger is attached. A shared Instance is
 * provided, and Clone returns a fresh object with its own status.
 */
using System.Diagnostics;

namespace Genesy.Core;

//---------------------------------------------------------------------------------------
//	GenesyNullExecutionControl
public class GenesyNullExecutionControl : IGenesyExecutionControl
{
	//-----------------------------------------------------------------------------------
	//	Construct
	private GenesyNullExecutionControl()
	{
		// Mode keeps its default unless a debugger is attached when this instance is built; the
		// shared Instance is built once, when the type initializes.
		if (Debugger.IsAttached)
			_mode = GenesyExecutionMode.Debug;
	}
	
	//-----------------------------------------------------------------------------------
	//	Exception
	public void Exception(Exception ex)
	{
		ExecutionStatus = GenesyExecutionStatus.Error;
		// ExceptionDispatchInfo.Throw keeps the original stack trace of ex, and control never
		// returns to the caller after this line.
		System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(ex);
	}
	
	//-----------------------------------------------------------------------------------
	//	Break
	public void Break()
	{
	}
	
	//-----------------------------------------------------------------------------------
	//	DebugOut
	public void DebugOut(object value)
	{
	}
	
	//-----------------------------------------------------------------------------------
	//	PreExecute
	public void PreExecute(GenesyElement element)
	{
	}
	
	//-----------------------------------------------------------------------------------
	//	PostExecute
	public void PostExecute(GenesyElement element)
	{
	}
	
	//-----------------------------------------------------------------------------------
	//	PreEvaluate
	public void PreEvaluate(Expression.GenesyExpression element)
	{
	}
	
	//-----------------------------------------------------------------------------------
	//	PostEvaluate
	public void PostEvaluate(Expression.GenesyExpression element, object value)
	{
	}

	//-----------------------------------------------------------------------------------
	//	BeginDocument
	public void BeginDocument(GenesyDocument document)
	{
		ExecutionStatus = GenesyExecutionStatus.Executing;
	}

	//-----------------------------------------------------------------------------------
	//	EndDocument
	public void EndDocument(GenesyDocument document)
	{
	}

	//-----------------------------------------------------------------------------------
	//	Output
	public void Output(IGenesyOutputListener outputListener, object value)
	{
	}
	
	//-----------------------------------------------------------------------------------
	//	Message	
	public void Message(GenesyMessageType messageType, string message)
	{
	}

	//-----------------------------------------------------------------------------------
	//	Properties
	public GenesyExecutionMode ExecutionMode
	{
		get { return _mode; }
	}
	public void BeginOutput(IGenesyOutputProvider provider)
	{
	}
	public void EndOutput(IGenesyOutputProvider provider)
	{
	}
	public IGenesyExecutionControl Clone()
	{
		// Builds a new instance rather than copying this one, so the debugger check runs again and
		// the status starts at its default.
		return new GenesyNullExecutionControl();
	}
	public GenesyExecutionStatus ExecutionStatus { get; set; }
    
	//-----------------------------------------------------------------------------------
	//	Fields
	private GenesyExecutionMode _mode;
	/// <summary>
	/// Shared instance whose settable ExecutionStatus is therefore shared by everyone who uses
	/// Instance.
	/// </summary>
	static public GenesyNullExecutionControl Instance = new GenesyNullExecutionControl();
}
