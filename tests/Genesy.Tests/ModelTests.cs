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
		Assert.Contains("tags: Blue RedGreen\n", output);
		Assert.Contains("uids: F-Frame R-1\n", output);
		Assert.Contains("aliases: Frame 5\n", output);
		Assert.Contains("wheels: Rim parts: FrameBoltRim\n", output);
		Assert.Contains("env: cm x10 cfg: first\n", output);
		Assert.Contains("path: model.gen\\Inventory\\Rim\\Color\n", output);
		// enter direct runs at once; enter and on run when the node executes, in that order
		Assert.Matches(@"direct Rim\n.*direct Bolt\n.*enter Frame\n.*on Frame\n", output);
		Assert.Matches(@"build ran\n.*check ran\n", output);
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
			var (exitCode, output) = ScriptRunner.Run(script + "\nproc Main() { }\n");
			Assert.Equal(1, exitCode);
			Assert.Contains("script.gen(1,", output);
			Assert.Contains(message, output);
		}
	}

	[Fact]
	public void MergesOverridesAndOrdersDefinitionsOfOneNode()
	{
		var (exitCode, output) = ScriptRunner.Run("""
			def global A { def Mode = "first"; def Keep = 1; }
			def global A { def Mode = "second"; }
			def global B { priority (hi) def Mode = "first"; }
			def global B { def Mode = "second"; }
			def global override C { def Old = 1; }
			def global override C { def New = 2; }
			def global Base { def X = 1; def Y = 2; }
			def global D : Base { def override X = 9; undef Y; }
			proc Main()
			{
				out "A " + nodes.name(A\*) + " " + A\Mode\value to console;
				out "B " + B\Mode\value to console;
				out "C " + nodes.name(C\*) to console;
				out "D " + nodes.name(D\*) + " " + D\X\value to console;
			}
			""");

		Assert.Equal(0, exitCode);
		Assert.Contains("A ModeKeep second\n", output);
		Assert.Contains("B first\n", output);
		Assert.Contains("C New\n", output);
		Assert.Contains("D X 9\n", output);
	}

	[Fact]
	public void TagsUntagsAndAttachesBehaviourToNodes()
	{
		var (exitCode, output) = ScriptRunner.Run("""
			def global T { def Red; def Blue; }
			def global M { def A = 1; def B = 2; def C { info "C runs"; } }
			def global Self { tag T\Red; tag T\Blue; untag T\Blue; }
			on global M\A|B { info "on " + $this\name; }
			alias Top = M\B;
			proc Main()
			{
				tag on M\A|B T\Red, T\Blue;
				untag on M\A T\Red;
				out "tags " + nodes.name(nodes.tags(M\A)\*) + "/" + nodes.name(nodes.tags(M\B)\*) + "/" + nodes.name(nodes.tags(Self)\*) to console;
				enter (M\A) { info "enter " + $this\name; }
				enter direct (M\B) { info "direct " + $this\name; out T\Red; }
				out "values " + M\A\value + Top\value + " children " + nodes.name(M\B\*) to console;
				exec M\C;
				exec M\Missing;
			}
			""");

		Assert.Equal(0, exitCode);
		Assert.Contains("tags Blue/RedBlue/Red\n", output);
		Assert.Contains("values 12 children Red\n", output);
		// tag runs A and B first (their on handlers with them); enter added after that runs last
		Assert.Matches(@"on A\n.*on B\n(?:.*\n)*?.*direct B\n(?:.*\n)*?.*enter A\n", output);
		Assert.Contains("C runs", output);
	}
}
