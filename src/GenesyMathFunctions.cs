/*
 * Exposes Math.Pow to scripts as math.pow; both arguments and the result are doubles, so integer
 * inputs are widened before the call.
 */
namespace Genesy.Core;

//---------------------------------------------------------------------------------------
//	GenesyMathFunctions
public static class GenesyMathFunctions
{
	//-----------------------------------------------------------------------------------
	//	Pow
	[GenesyFunctionAttribute("math.pow")]
	public static double Pow(double number, double exponent)
	{
		return Math.Pow(number, exponent);
	}
}
