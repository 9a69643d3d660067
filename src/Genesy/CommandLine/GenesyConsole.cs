using System;
using System.IO;
using Genesy.Core;
using Genesy.Nodes;

namespace Genesy.CommandLine;

/// <summary>
/// The command-line start: runs the Main function of a script with the remaining arguments.
/// </summary>
public static class GenesyConsole
{
	/// <summary>
	/// genesy &lt;script.gen&gt; [arguments...]. Returns 0 on success, 1 when the run failed.
	/// </summary>
	public static int Main(string[] args)
	{
		if (args.Length == 0)
		{
			Console.Error.WriteLine("usage: genesy <script.gen> [arguments...]");
			return 2;
		}

		Talnovia.ServiceModel.Context.Implement<IGenesyLog>(new GenesyConsoleLog());
		GenesyCore.Initialize();

		try
		{
			GenesyDocument document;
			using (var reader = new StreamReader(args[0]))
				document = (GenesyDocument)GenesyCore.GetParser(GenesyUsage.Execution).Parse(reader, LanguageParseFlags.Error);

			document.ExecuteFunction(new GenesyConsoleExecutionControl(), "Main", args[1..]);
			return 0;
		}
		catch (GenesyUserException)
		{
			// An error message of the script has already been written through the log.
			return 1;
		}
		catch (Exception ex)
		{
			Services.Log.Error(ex.Message);
			return 1;
		}
	}

	/// <summary>
	/// Prints the statistics of the current run.
	/// </summary>
	public static void OutStats()
	{
		GenesyContext.Current.Stats.Write(Console.Out);
	}
}
