/*
 * Runs the hello example with an argument and checks its greetings and statistics, then checks
 * that a missing file, a syntax error and a script without Main each end with exit code 1.
 */
using Xunit;

namespace Genesy.Tests;

public class StartTests
{
	[Fact]
	public void RunsTheMainOfTheExampleWithItsArgument()
	{
		var (exitCode, output) = ScriptRunner.RunFile(Path.Combine(AppContext.BaseDirectory, "examples", "hello.gen"), "World");

		Assert.Equal(0, exitCode);
		Assert.Contains("Good morning, World!", output);
		Assert.Contains("Good evening, World!", output);
		Assert.Contains("greeted World", output);
		Assert.Contains("Instructions:", output);
	}

	[Fact]
	public void FailsWithOneMessageOnAMissingFileASyntaxErrorOrNoMain()
	{
		// The message names the missing file.
		var (missing, missingOutput) = ScriptRunner.RunFile(Path.Combine(Path.GetTempPath(), "no-such-script.gen"));
		Assert.Equal(1, missing);
		Assert.Contains("no-such-script.gen", missingOutput);

		ScriptRunner.AssertFails("proc Main\n{\n\tvar $x = ;\n}\n", "(3,");
		ScriptRunner.AssertFails("proc Other { }\n", "'Main' function not defined");
	}
}
