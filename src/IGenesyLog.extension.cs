/*
 * Shorthand extensions for IGenesyLog. Info, Warning, Error and Debug each call Write with the
 * matching GenesyLogCategory, so callers need not pass the category themselves. They add no
 * filtering or formatting, and the text reaches Write unchanged.
 */
namespace Genesy.Core;

//---------------------------------------------------------------------------------------
//	IGenesyLogExtension
public static class IGenesyLogExtension
{
	//-----------------------------------------------------------------------------------
	//	Info
	public static void Info(this IGenesyLog log, string text)
	{
		log.Write(text, GenesyLogCategory.Info);
	}
   
	//-----------------------------------------------------------------------------------
	//	Warning
	public static void Warning(this IGenesyLog log, string text)
	{
		log.Write(text, GenesyLogCategory.Warning);
	}
   
	//-----------------------------------------------------------------------------------
	//	Error
	public static void Error(this IGenesyLog log, string text)
	{
		log.Write(text, GenesyLogCategory.Error);
	}

	//-----------------------------------------------------------------------------------
	//	Debug
	public static void Debug(this IGenesyLog log, string text)
	{
		log.Write(text, GenesyLogCategory.Debug);
	}
}
