/*
 * Runs small scripts through ScriptRunner and checks the built-in statements and functions by exit
 * code and printed output. Each test passes script text, with optional arguments for Main, and
 * reads back a (code, output) pair: 0 when the run completes and 1 when an error stops it. The
 * tests go from logging and plain string, list, stack and variable functions to file and process
 * calls, then to argument checks that must stop the run, and last to the node functions that sort,
 * describe and group defined nodes.
 */
using Xunit;

namespace Genesy.Tests;

public class BuiltInTests
{
	[Fact]
	public void MessagesAreLoggedAndAnErrorStopsTheRun()
	{
		// "you" is passed to $who, so the info line joins "hello ", "you" and 1 into "hello you1".
		var (exitCode, output) = ScriptRunner.Run("""
			proc Main($who)
			{
				info "hello ", $who, 1;
				warning "careful";
				debug.out("x");
				debug.break();
			}
			""", "you");
		Assert.Equal(0, exitCode);
		Assert.Contains("hello you1", output);
		Assert.Contains("careful", output);
		// A completed run also prints its statistics, counted instructions and total time; the
		// second run below shows that an error stops the run before the total time is printed.
		Assert.Contains("Instructions:", output);
		Assert.Contains("Total time:", output);

		(exitCode, output) = ScriptRunner.Run("""
			proc Main()
			{
				error "bad ", 2;
				out "after" to console;
			}
			""");
		// The error message stops the run: exit code 1, its text printed, the later out never
		// runs, and no total time is reported.
		Assert.Equal(1, exitCode);
		Assert.Contains("bad 2", output);
		Assert.DoesNotContain("after", output);
		Assert.DoesNotContain("Total time:", output);
	}

	[Fact]
	public void BuiltInFunctionsGiveTheirResultsByNameAndInline()
	{
		var (exitCode, output) = ScriptRunner.Run("""
			proc Desc($a, $b) { return $b - $a; }
			proc Main()
			{
				var $t = string.trim("  MyValueName ");
				out "s:" + $t + "|" + string.toUpperCase($t) + "|" + string.toLowerCase($t) + "|" + string.toCamelCase("abc") + "|" + string.toPascalCase("Abc") + "|" + string.toSplitCase($t, "_") to console;
				out "e:" + string.escape("a.b", ".", "\\") + "|" + string.length($t) + "|" + string.replace($t, "Value", "X") + "|" + string.contains($t, "Val") + "|" + string.subString("abcdef", 2, 0) + "|" + string.subString("abcdef", 1, 2) to console;
				out "u:" + string.unique("n", "x") + string.unique("n", "y") + string.unique("n", "x") + string.unique("n", null, true) + "|" + list.count(string.split("a,b,c", ",")) + "|" + string(string.concat(null, ("a", 1))) + string(string.concat(null, "p", 1, "q")) + "|" + (integer.parse("42") + 1) + "|" + math.pow(2, 10) to console;
				out "i:" + $t\toUpperCase + "|" + $t\length + "|" + $t\toSplitCase("-") + "|" + $t\subString(2, 3) to console;
				var $l = (3, 1, 2);
				out "l:" + list.count($l) + $l\count + "|" + list.first($l) + list.last($l) + "|" + string(list.slice($l, 1, 5)) + "|" + string(list.reverse($l)) + "|" + list.count(list.concat(1, (2, 3), 4)) + "|" + list.max($l) + list.min($l) + "|" + string(list.sort($l, reference func Desc)) + "|" + list.count(list.extract((1, (2, 3)))) + "|" + any($l) + any(list.slice($l, 5, 1)) to console;
				foreach ($x in $l)
					out "x:" + index() to console;
				out "o:" + index() to console;
				var $st = stack.create();
				stack.push($st, "a");
				stack.push($st, "b");
				out "k:" + stack.peek($st) + stack.pop($st) + stack.pop($st) + "[" + stack.peek($st) + "]" to console;
				var.declare(("v1", "v2"), null);
				var.set("v1", 5);
				var.declare("w", #String);
				var.set("w", "ok");
				cache.clear();
				out "v:" + var.get("v1") + $v1 + $w to console;
				out "p:" + path.fileName("d/f.txt") + "|" + path.fileName("d/f.txt", false) + "|" + path.fileExtension("d/f.txt") + "|" + path.directoryName("d/f.txt") to console;
			}
			""");
		Assert.Equal(0, exitCode);
		// $t is "MyValueName" after trim; toSplitCase breaks it at capitals and joins the
		// lower-case words with the given separator, giving "my_value_name".
		Assert.Contains("s:MyValueName|MYVALUENAME|myvaluename|Abc|abc|my_value_name", output);
		// subString takes a start index and a length, and a length of 0 reads to the end:
		// ("abcdef", 2, 0) gives "cdef" and ("abcdef", 1, 2) gives "bc". escape puts the escape
		// text before each listed character.
		Assert.Contains("e:a\\.b|11|MyXName|True|cdef|bc", output);
		// unique gives back the same name for a key it has seen: "n" for x, "n1" for the new key
		// y, "n" again for x, then "n" for the last call, joined as "nn1nn". integer.parse("42") +
		// 1 is 43.
		Assert.Contains("u:nn1nn|3|a1p1q|43|1024", output);
		Assert.Contains("i:MYVALUENAME|11|my-value-name|Val", output);
		// With $l = (3, 1, 2), a slice from index 1 clips its length of 5 to the two items left,
		// giving "12". Sorting through the Desc reference orders by b - a, giving "321". A slice
		// that starts past the end is empty, so any gives False.
		Assert.Contains("l:33|32|12|213|3|31|321|3|TrueFalse", output);
		Assert.Contains("x:2", output);
		// index() gives the position in the current foreach, 0 to 2 here, and -1 outside any loop.
		Assert.Contains("o:-1", output);
		// peek on an empty stack gives nothing, printed as "[]", while pop on an empty stack stops
		// the run, as the mistakes test checks.
		Assert.Contains("k:bba[]", output);
		// var.declare makes $v1 and $w usable by name in the script, so var.get("v1") and $v1 both
		// read 5.
		Assert.Contains("v:55ok", output);
		Assert.Contains("p:f.txt|f|.txt|d", output);
	}

	[Fact]
	public void RunsAProcessAndCreatesCopiesMovesAndDeletesFilesAndFolders()
	{
		// Paths are written with both '\\' and '/' and reach the same files, as the final
		// path.full comparison shows.
		var (exitCode, output) = ScriptRunner.Run("""
			proc Main()
			{
				directory.create("work\\sub");
				sys.exec("sh", "-c \"echo hi > '" + path.full("work/sub/a.txt") + "'\"");
				out "made " + directory.exists("work/sub") + file.exists("work\\sub\\a.txt") to console;
				file.copy("work/sub/a.txt", "work/b.txt");
				file.move("work/b.txt", "work/c.txt");
				out "moved " + file.exists("work/b.txt") + file.exists("work/c.txt") to console;
				file.delete("work/c.txt");
				directory.delete("work");
				out "gone " + file.exists("work/c.txt") + directory.exists("work") + "|" + (path.full("x\\y") == path.full("x/y")) to console;
				sys.execAsync("true", "");
				sys.execScript("echo");
			}
			""");
		// The three checked lines are printed, then the run ends with code 1 and the not-supported
		// message, which comes from one of the two exec calls after them.
		Assert.Equal(1, exitCode);
		Assert.Contains("made TrueTrue", output);
		Assert.Contains("moved FalseTrue", output);
		Assert.Contains("gone FalseFalse|True", output);
		Assert.Contains("Specified method is not supported.", output);
	}

	[Fact]
	public void MistakesTheFunctionsCheckGiveTheirMessageAndExitCodeOne()
	{
		// Each bad call runs in a new script after the shared setup. M holds A with K = 1, and the
		// script's own file is copied to m.txt, so moving m.txt onto script.gen meets a target
		// that already exists.
		foreach (var (call, message) in new[]
		{
			("stack.pop(stack.create())", "Stack is empty."),
			("stack.push(null, 1)", "'stack' argument cannot be null"),
			("nodes.sort(M\\*, .\\K, \"up\")", "Allowed direction ara 'asc' or 'desc'."),
			("nodes.sort(M\\*, 1)", "Expected navigation expression (Parameter 'expression')"),
			("var.set(\"nope\", 1)", "'$nope' not declared."),
			("file.move(\"m.txt\", \"script.gen\")", "already exists"),
		})
		{
			var output = ScriptRunner.AssertFails($$"""
				proc Main()
				{
					def global M { def A { def K = 1; } }
					file.copy("script.gen", "m.txt");
					{{call}};
					out "not reached" to console;
				}
				""", message);
			// Shows that the run stopped at the bad call, beyond the message that AssertFails
			// checks.
			Assert.DoesNotContain("not reached", output);
		}
	}

	[Fact]
	public void NodeFunctionsSortDescribeAndGroupNodes()
	{
		var (exitCode, output) = ScriptRunner.Run("""
			proc Main()
			{
				def global Base;
				def global Other;
				def global Mark;
				def global Lib { def P($x) { def V = $x; } }
				def global M
				{
					def B : Base { def K = 2; }
					def A { def K = 1; }
					def C { def K = 3; }
				}
				def global N { def X { def K = 1; } def Y { def K = 1; } def Z { def K = 2; } }
				tag on M\B Mark;
				out "sort " + string(nodes.name(nodes.sort(M\*, .\K))) + string(nodes.sort(M\*, .\K, "DESC")\name) + string(M\*\sort(.\K)\name) to console;
				out "names " + string(M\*\name) + string(nodes.value(M\*\K)) + string(M\*\K\value) to console;
				out "types " + string(node.types(M\B)\*\Name) + node.typeLevel(M\B, Base) + node.typeLevel(M\B, Other) + node.typeLevel(M\A, Base) to console;
				out "tags " + string(nodes.tags(M\*)\*\name) + string(M\B\_tags\*\name) to console;
				out "is " + value.isNode(M\A) + value.isNode("x") + M\A\isNode to console;
				out "count " + list.count(nodes.uid(M\*)) + list.count(nodes.group(M\*)\*) + list.count(nodes.distinct((M\A, M\A, M\B))) + string(nodes.distinct(N\*, .\K)\name) to console;
				out "path " + node.path(M\A) to console;
				out "invoke " + nodes.invoke(Lib\P, (7))\V\value + string(node.params(Lib\P)\*\Name\value) to console;
				node.removeChild(M, M\C);
				out "removed " + string(M\*\name) to console;
			}
			""");
		// Sorting by .\K orders A(1), B(2), C(3) as "ABC", and "DESC" reverses it. M\*\name keeps
		// the declared order B, A, C, with values 2, 1, 3.
		Assert.Equal(0, exitCode);
		Assert.Contains("sort ABCCBAABC", output);
		Assert.Contains("names BAC213213", output);
		// typeLevel gives 1 for M\B, one level from Base, and -1 when the node does not inherit
		// the type, as for Other and for M\A.
		Assert.Contains("types Base1-1-1", output);
		Assert.Contains("tags MarkMark", output);
		Assert.Contains("is TrueFalseTrue", output);
		// distinct by .\K keeps the first node of each value: X for 1, dropping Y, and Z for 2.
		// distinct of (A, A, B) keeps 2 nodes.
		Assert.Contains("count 332XZ", output);
		Assert.Contains("path script.gen\\M\\A", output);
		// invoke runs the define Lib\P with 7 for $x, so its V is 7; params lists the parameter
		// name without its '$'.
		Assert.Contains("invoke 7x", output);
		Assert.Contains("removed BA", output);
	}
}
