using Genesy.CommandLine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Genesy.Tests;

/// <summary>
/// Runs a script through the command-line start and captures what it writes to the console.
/// </summary>
public static class ScriptRunner
{
	/// <summary>
	/// Writes <paramref name="script"/> to a file in a new folder and runs it with the arguments.
	/// </summary>
	public static (int ExitCode, string Output) Run(string script, params string[] args)
	{
		var folder = Directory.CreateTempSubdirectory("genesy-").FullName;
		var file = Path.Combine(folder, "script.gen");
		File.WriteAllText(file, script);
		return RunFile(file, args);
	}

	/// <summary>
	/// Runs <paramref name="script"/> and checks that it stops with exit code 1 and a message holding
	/// <paramref name="message"/>; returns what it wrote.
	/// </summary>
	public static string AssertFails(string script, string message)
	{
		var (exitCode, output) = Run(script);
		Assert.Equal(1, exitCode);
		Assert.Contains(message, output);
		return output;
	}

	/// <summary>
	/// Runs the script file with the arguments.
	/// </summary>
	public static (int ExitCode, string Output) RunFile(string file, params string[] args)
	{
		var output = new StringWriter();
		var (stdout, stderr) = (Console.Out, Console.Error);
		Console.SetOut(output);
		Console.SetError(output);
		try
		{
			var exitCode = GenesyConsole.Main([file, .. args]);
			return (exitCode, output.ToString().Replace("\r\n", "\n"));
		}
		finally
		{
			Console.SetOut(stdout);
			Console.SetError(stderr);
		}
	}
}
