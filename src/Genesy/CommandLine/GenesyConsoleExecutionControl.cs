/*
 * Implements the execution-control hooks for a console run. Starting a document sets the status to
 * Executing, resets unique identifiers and statistics, and stamps the start time. Ending it stamps
 * the end time and prints the statistics. Per-element, per-expression, output and debug hooks do
 * nothing, and messages go to the log service; both an exception and an Error message are thrown
 * back out of the control.
 */
using System;
using Genesy.Core;

namespace Genesy.CommandLine;

public class GenesyConsoleExecutionControl : IGenesyExecutionControl
{
	public void BeginDocument(GenesyDocument document)
	{
		ExecutionStatus = GenesyExecutionStatus.Executing;
		Services.UniqueIdentifier.ResetAll();
		GenesyContext.Current.Stats.Reset();
		GenesyContext.Current.Stats.BeginTime = DateTime.Now;
	}

	public void EndDocument(GenesyDocument document)
	{
		GenesyContext.Current.Stats.EndTime = DateTime.Now;

		GenesyConsole.OutStats();
	}

	public void Break()
	{
	}

	public void DebugOut(object value)
	{
	}

	public void PreExecute(GenesyElement element)
	{
	}

	public void PostExecute(GenesyElement element)
	{
	}

	public void PreEvaluate(Genesy.Core.Expression.GenesyExpression element)
	{
	}

	public void PostEvaluate(Genesy.Core.Expression.GenesyExpression element, object? value)
	{
	}

	public void Exception(Exception ex)
	{
		ExecutionStatus = GenesyExecutionStatus.Error;
		// Rethrows the same exception object with its original stack trace kept, after the status
		// has been set to Error.
		System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(ex);
	}

	public void Output(IGenesyOutputListener outputListener, object? value)
	{
	}

	public void Message(GenesyMessageType messageType, string message)
	{
		switch (messageType)
		{
			case GenesyMessageType.Error:
			{
					Services.Log.Error(message);
					// The thrown exception is tied to the parse node of the currently active
					// element.
					throw new GenesyUserException(GenesyContext.Current.ActiveElement.ParseNode, message);
			}

			case GenesyMessageType.Info:
			{
					Services.Log.Info(message);
					break;
			}

			case GenesyMessageType.Warning:
			{
					Services.Log.Warning(message);
					break;
			}
		}
	}

	public void BeginOutput(IGenesyOutputProvider provider)
	{
		Services.Log.Info($"Creating '{provider.OutputName}'...");
	}

	public void EndOutput(IGenesyOutputProvider provider)
	{
		Services.Log.Info($"'{provider.OutputName}' created.");
	}

	public GenesyExecutionStatus ExecutionStatus
	{
		get; set;
	}

	/// <summary>
	/// With None, the NoParallelBox bit is clear, so a parallel box run under this control starts
	/// its own thread.
	/// </summary>
	public GenesyExecutionMode ExecutionMode => GenesyExecutionMode.None;

	public IGenesyExecutionControl Clone()
	{
		// Returns a new instance instead of copying the current status; GenesyBox clones the
		// control for each isolate or parallel box.
		return new GenesyConsoleExecutionControl();
	}
}
