/*
 * Exposes debug.out and debug.break to scripts, both forwarding to the execution control of the
 * current context, which decides what output and breaking mean; the null control ignores both
 * calls.
 */
namespace Genesy.Core;

//---------------------------------------------------------------------------------------
//	GenesyDiagnosticFunctions
public static class GenesyDiagnosticFunctions
{
	//-----------------------------------------------------------------------------------
	//	DebugOut
	[GenesyFunctionAttribute("debug.out")]
	public static void DebugOut(object value)
	{
		GenesyContext.Current.ExecutionControl.DebugOut(value);
	}
   
	//-----------------------------------------------------------------------------------
	//	DebugBreak
	[GenesyFunctionAttribute("debug.break")]
	public static void DebugBreak()
	{
		GenesyContext.Current.ExecutionControl.Break();
	}
}
