using Xunit;

namespace Genesy.Tests;

public class ModelTests
{
	// The lines the script printed, without the log lines and blank lines around them.
	static string Printed(string output) =>
		string.Join("\n", output.Split('\n').Where(l => l.Length > 0 && !l.Contains(") % ("))) + "\n";

	[Fact]
	public void BuildsTheModelScriptAndWritesItsTree()
	{
		var (exitCode, output) = ScriptRunner.RunFile(Path.Combine(AppContext.BaseDirectory, "Scripts", "Model", "model.gen"));

		Assert.Equal(0, exitCode);
		var tree = Printed(output);
		// def with inherited types, override, merge and prop; inherit and undef in a body
		Assert.Contains("Frame =  types[Part]\n", output);
		Assert.Contains("  Weight = 5 types[]\n", output);
		Assert.Contains("  Size = 30 types[]\n", output);
		Assert.Contains("Rim =  types[PartWheelMixin]\n  Weight = 1 types[]\n", tree);
		Assert.Contains("  Color = grey types[]\n", output);
		Assert.Contains("  Weight = 3 types[]\n", output);
		// when undefined / when (cond)
		Assert.Contains("Spare = none types[]\n", output);
		Assert.Contains("Bigger = yes types[]\n", output);
		// tag on and untag on, and tag and untag in a body; a static tag skips a plain value
		Assert.Contains("tags: Blue RedGreen Red\n", output);
		Assert.Contains("uids: F-Frame R-1\n", output);
		// aliases in a body and at document level
		Assert.Contains("aliases: Frame 5 Bolt\n", output);
		Assert.Contains("wheels: Rim parts: FrameBoltRim\n", output);
		// priority orders the merged definitions, which keep all their children; override replaces
		Assert.Contains("env: cm x10 cfg: first ModeKeep New\n", output);
		Assert.Contains("path: model.gen\\Inventory\\Rim\\Color\n", output);
		// enter direct runs at once; enter and on run when the node executes, in that order
		Assert.Matches(@"direct Rim\n.*direct Bolt\n.*enter Frame\n.*on Frame\n", output);
		// exec runs the inherited components too, and the defines they hold are appended
		Assert.Matches(@"task ran\n.*build ran 1\n.*check ran\n", output);
	}

	[Fact]
	public void RejectsConflictingModifiersAndMisplacedElements()
	{
		(string Script, string Message)[] cases =
		[
			("def local global X;", "cannot be both 'local' and 'global'"),
			("def once many X;", "cannot be both 'once' and 'many'"),
			("def merge override X;", "cannot be both 'merge' and 'override'"),
			("def self(explicit) self(implicit) X;", "cannot be both 'self(implicit)' and 'self(explicit)'"),
			("def param X;", "Parametric elements can appear only inside a 'define' element."),
			("tag X;", "Instruction cannot be declared in document scope."),
			("def global D { } priority (5)", "Priority declaration is valid only inside a define, transform or block element."),
			("def global W { when undefined { when (1) { def Z; } } }", "Nested conditional elements are allowed only if both specify a custom expression condition."),
		];
		foreach (var (script, message) in cases)
		{
			Assert.Contains("script.gen(1,", ScriptRunner.AssertFails(script + "\nproc Main() { }\n", message));
		}
	}
}
