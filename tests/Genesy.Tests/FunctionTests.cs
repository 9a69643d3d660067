/*
 * Runs whole scripts through ScriptRunner to check the language from Main: procs and funcs,
 * variable scopes, loops and switches, overload choice, system types, and the mistakes the
 * language checks. Each test passes script text and arguments for Main. It then checks the exit
 * code, 0 for a finished run and 1 for a stopped one, and pieces of the output.
 */
using Xunit;

namespace Genesy.Tests;

public class FunctionTests
{
	[Fact]
	public void FunctionsAndVariablesRunFromTheStart()
	{
		// "a", "b" and "c" go to Main: required $first takes "a" and params $rest collects the
		// other two.
		var (exitCode, output) = ScriptRunner.Run("""
			def global Shape;
			def global Items { def Sun : Shape; }
			proc Fact($n)
			{
				if ($n <= 1)
					return 1;
				return $n * Fact($n - 1);
			}
			func Stars($n)
			{
				if ($n > 0) { out "*"; out Stars($n - 1); }
			}
			func Greet($who = "world") { out "Hello " + $who; }
			proc inline ShowCaller() { out "caller sees " + $v to console; }
			proc Main(required $first, params $rest)
			{
				out "first=" + $first + " rest=" + list.count($rest) to console;
				out "5!=" + Fact(5) + " stars=" + Stars(3) to console;
				out Greet() + ", " + Greet("you") to console;
				var $v : Integer = 1;
				$v = $v + 1;
				ShowCaller();
				var ref $count = 0;
				var $copy = 0;
				proc Tick() { $count = $count + 1; $copy = $copy + 1; }
				Tick();
				Tick();
				out "count=" + $count + " copy=" + $copy to console;
				var global $g = "global";
				out "read " + ReadGlobal() to console;
				for Shape use Items\Sun;
				var $m = require Shape;
				out "mapped=" + $m\name + " " + (require Shape())\name to console;
			}
			proc ReadGlobal() { return $g; }
			""", "a", "b", "c");

		Assert.Equal(0, exitCode);
		Assert.Contains("first=a rest=2", output);
		// Fact(5) multiplies down to 1: 5 * 4 * 3 * 2 * 1 = 120. The func Stars gives its outs as
		// its value, one "*" for each of its 3 levels.
		Assert.Contains("5!=120 stars=***", output);
		Assert.Contains("Hello world, Hello you", output);
		// The inline proc reads its caller's $v after the increment, 1 + 1 = 2.
		Assert.Contains("caller sees 2", output);
		// Tick runs twice. $count is declared ref, so the nested proc changes it; $copy keeps its
		// 0 in Main.
		Assert.Contains("count=2 copy=0", output);
		Assert.Contains("read global", output);
		// After "for Shape use", require Shape gives Items\Sun with or without parentheses.
		Assert.Contains("mapped=Sun Sun", output);
	}

	[Fact]
	public void ControlFlowRunsFromTheStart()
	{
		var (exitCode, output) = ScriptRunner.Run("""
			def global Shape;
			def global Circle : Shape;
			def global Items { def A = 1; def B = 2; def C = 3; }
			def global Shapes { def Sun : Circle; def Blob : Shape; }
			proc Main($mode)
			{
				foreach ($i in Items\*)
				{
					if ($i\value == 2)
						out "even " + $i\name + " at " + index() to console;
					else
						out "odd " + $i\name + " at " + index() to console;
				}
				foreach (Items\*)
					out "this " + $this\value to console;
				var $n = 0;
				while ($n < 3)
				{
					$n = $n + 1;
					out "while " + $n to console;
				}
				var $v = "outer";
				while ($n < 4) { $n = $n + 1; var $v = "inner"; def global InLoop = $v; }
				def global AfterLoop = $v;
				out "scope " + InLoop\value + " " + AfterLoop\value to console;
				switch ($mode)
				{
					when ("x") out "mode x" to console;
					when ("y") out "mode y" to console;
					when ($value != "z") out "condition" to console;
				}
				foreach ($s in Shapes\*)
					switch ($s)
					{
						when (#Circle) out $s\name + " circle" to console;
						when (#Shape) out $s\name + " shape" to console;
					}
				box { out "discarded"; }
				box isolate
				{
					var global $leak = "leaked";
					out "isolated sees " + $mode to console;
				}
				out "after box [" + $leak + "]" to console;
			}
			""", "y");

		Assert.Equal(0, exitCode);
		// index() counts from 0 in the order Items declares its children.
		Assert.Contains("odd A at 0", output);
		Assert.Contains("even B at 1", output);
		Assert.Contains("odd C at 2", output);
		// A foreach without a variable sets $this to each item in turn; the last is C, valued 3.
		Assert.Contains("this 3", output);
		// The loop stops once $n reaches 3, so "while 4" is never printed.
		Assert.Contains("while 3", output);
		Assert.DoesNotContain("while 4", output);
		// A variable of the loop's block is gone once the loop ends.
		Assert.Contains("scope inner outer", output);
		Assert.Contains("mode y", output);
		Assert.DoesNotContain("mode x", output);
		// Every matching case runs.
		Assert.Contains("condition", output);
		Assert.Contains("Sun circle", output);
		// Sun is a Circle and so also a Shape, and both cases print it; Blob matches Shape only.
		Assert.Contains("Sun shape", output);
		Assert.Contains("Blob shape", output);
		Assert.DoesNotContain("Blob circle", output);
		Assert.Contains("isolated sees y", output);
		// The isolated box sees Main's $mode, but the global $leak it declares is gone after the
		// box, so the print shows "[]".
		Assert.Contains("after box []", output);
	}

	[Fact]
	public void OverloadsAreChosenByPriorityConditionAndTypeMatch()
	{
		var (exitCode, output) = ScriptRunner.Run("""
			def global Shape;
			def global Label;
			def global Circle : Shape { transform Label { } }
			def global Shapes { def Sun : Circle; def Blob : Shape; }
			proc dynamic Kind($s) { return "thing"; }
			proc dynamic Kind($s : Shape) { return "shape"; }
			proc dynamic Kind($s : Circle) { return "circle"; }
			proc dynamic Kind($s : Label) { return "label"; }
			proc dynamic Rank($v) { return "plain"; }
			proc dynamic priority 5 Rank($v) { return "ranked+" + base($v); }
			proc dynamic Pick($v) { return "plain"; }
			when ($v == 2) proc Pick($v) { return "two"; }
			when ($v == 3) proc priority 5 Pick($v) { return "three"; }
			when ($v == 1) proc Last($v) { return "one"; }
			when undefined proc Last($v) { return "fallback"; }
			proc dynamic Arity($a) { return "one"; }
			proc dynamic Arity($a, required $b) { return "two"; }
			proc Main()
			{
				foreach ($s in Shapes\*)
					out $s\name + " " + Kind($s) to console;
				out "rank " + Rank(1) to console;
				out "pick " + Pick(1) + " " + Pick(2) + " " + Pick(3) to console;
				out "last " + Last(1) + " " + Last(2) to console;
				out "arity " + Arity(1) + " " + Arity(1, 2) to console;
			}
			""");

		Assert.Equal(0, exitCode);
		// For Sun, the Circle version is chosen over the Shape and untyped ones; Blob gets the
		// Shape version.
		Assert.Contains("Sun circle", output);
		Assert.Contains("Blob shape", output);
		// The priority 5 Rank runs first, and its base call reaches the plain version.
		Assert.Contains("rank ranked+plain", output);
		// Pick(1) meets neither condition and falls to the plain version; Pick(2) and Pick(3) take
		// their conditional ones.
		Assert.Contains("pick plain two three", output);
		// Last has no version without a condition. "when undefined" takes Last(2), which no other
		// condition covers.
		Assert.Contains("last one fallback", output);
		// Arity(1) cannot fill the required $b, so the one-argument version runs.
		Assert.Contains("arity one two", output);
	}

	[Fact]
	public void BreakContinueAndReturnLeaveTheRightLoop()
	{
		var (exitCode, output) = ScriptRunner.Run("""
			def global Items { def A = 1; def B = 2; def C = 3; def D = 4; }
			proc FirstEven()
			{
				foreach ($i in Items\*)
					if ($i\value mod 2 == 0)
						return $i\name;
				return "none";
			}
			proc Main()
			{
				foreach ($i in Items\*)
				{
					if ($i\value == 2) continue;
					if ($i\value == 4) break;
					out "foreach " + $i\name to console;
				}
				var $n = 0;
				while ($n < 5)
				{
					$n = $n + 1;
					if ($n == 2) continue;
					if ($n == 4) break;
					out "while " + $n to console;
				}
				foreach ($i in Items\*)
				{
					switch ($i\value) { when (2) break; }
					out "switch " + $i\name to console;
				}
				out "first even " + FirstEven() to console;
			}
			""");

		Assert.Equal(0, exitCode);
		// B (2) is skipped by continue, and D (4) ends the loop through break.
		Assert.Contains("foreach A", output);
		Assert.Contains("foreach C", output);
		Assert.DoesNotContain("foreach B", output);
		Assert.DoesNotContain("foreach D", output);
		// $n = 2 skips its print and $n = 4 breaks, so 5 is never reached.
		Assert.Contains("while 1", output);
		Assert.Contains("while 3", output);
		Assert.DoesNotContain("while 2", output);
		Assert.DoesNotContain("while 5", output);
		// A break inside a switch case ends the switch only.
		Assert.Contains("switch B", output);
		Assert.Contains("switch D", output);
		// The return inside the foreach leaves FirstEven at B, the first even value.
		Assert.Contains("first even B", output);
	}

	[Fact]
	public void SystemTypesResolveWithoutADeclaration()
	{
		const string script = """
			func Label($n) : String
			{
				out "n" + $n;
			}
			proc Show($s : String)
			{
				out "show=[" + $s + "]" to console;
			}
			proc Main
			{
				out "label=" + Label(1) to console;
				Show(5);
				var $r : Real = 2.5;
				var $b : Boolean = true;
				var $i : Integer = 7;
				out "r=" + $r + " b=" + $b + " i=" + $i to console;
			}
			""";
		var (exitCode, output) = ScriptRunner.Run(script);
		Assert.Equal(0, exitCode);
		Assert.Contains("label=n1", output);
		// Show's String parameter turns 5 into "5".
		Assert.Contains("show=[5]", output);
		Assert.Contains("r=2.5 b=True i=7", output);

		// Redeclaring $i as Integer with a string stops the run with a cast error and code 1.
		var (wrongCode, wrongOutput) = ScriptRunner.Run(script.Replace("var $i : Integer = 7;", "var $i : Integer = 7;\n\tvar $i : Integer = \"seven\";"));
		Assert.Equal(1, wrongCode);
		Assert.Contains("Cannot cast node 'String' to type '#Integer'.", wrongOutput);
	}

	[Fact]
	public void CheckedMistakesGiveTheirMessageAndExitCodeOne()
	{
		ScriptRunner.AssertFails("proc Main(required $name) { out $name to console; }\n", "Required missing argument '$name'");
		ScriptRunner.AssertFails("proc F(required $x) { }\nproc Main() { F(); }\n", "script.gen(1,1): Required missing argument '$x'");
		// (3,2) is the assignment to the undeclared $nope, just after the tab.
		ScriptRunner.AssertFails("proc Main()\n{\n\t$nope = 3;\n}\n", "(3,2): Variable or argument '$nope' not declared.");
		// Only procs return a value; in a func, a return with a value stops the run at (3,2).
		ScriptRunner.AssertFails("func F()\n{\n\treturn 3;\n}\nproc Main() { }\n", "(3,2): Return value is supported only inside a procedure.");
	}
}
