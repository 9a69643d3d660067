/*
 * Tests the script language's input and output statements end to end. Each test writes a script,
 * plus any files it reads, into a new temp folder and runs it through ScriptRunner. It then checks
 * the exit code, the captured console text and any files the script wrote. Folder lays out the
 * files and Run starts the folder's script.gen, so relative paths in a script resolve against that
 * folder. One test sets the static BaseTextOutputProvider.ConsoleMode and resets it in a finally
 * block, because a static flag stays set for every later run in the process.
 */
using Genesy.Core;
using Xunit;

namespace Genesy.Tests;

public class InputOutputTests
{
	/// <summary>
	/// Writes the files (names relative to a new temp folder, "script.gen" among them) and returns the folder.
	/// </summary>
	private static string Folder(params (string Name, string Text)[] files)
	{
		// A new uniquely named folder per call keeps one test's files and outputs apart from
		// another's.
		var folder = Directory.CreateTempSubdirectory("genesy-io-").FullName;
		foreach (var (name, text) in files)
		{
			var path = Path.Combine(folder, name);
			// Creates the parent folders of nested names such as "inc/a.gen"; for a plain name
			// this is the temp folder itself, which already exists.
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text);
		}
		return folder;
	}

	private static (int ExitCode, string Output) Run(string folder)
	{
		// Folder must have been given a "script.gen" entry; without one the run ends with exit
		// code 1.
		return ScriptRunner.RunFile(Path.Combine(folder, "script.gen"));
	}

	[Fact]
	public void ReadsTwoFilesByWildcardATextAndLines()
	{
		// Bag is declared in both inc files, so the count of its children shows how many times
		// each file was loaded despite the two spellings of a.gen's path and the wildcard.
		var folder = Folder(
			("inc/a.gen", "def global A = \"alpha\"; def global Bag { out \"x\"; }"),
			("inc/b.gen", "def global B = \"beta\"; def global Bag { out \"y\"; }"),
			("lines.txt", "line one\nline two\n"),
			("script.gen", """
				in once file("inc/a.gen");
				in once file("inc/../inc/a.gen");
				proc Main()
				{
					in once file("inc\\*.gen");
					in text("def global C = \"gamma\";");
					in once text("def global D = \"delta\";");
					in lang TextLines file("lines.txt") as $lines;
					out A\value + " " + B\value + " " + C\value + " " + D\value + " " + list.count(Bag\*) to console;
					foreach ($t in $lines) foreach ($line in $t\*) out "<" + $line\value + ">" to console;
				}
				"""));

		var (exitCode, output) = Run(folder);

		Assert.Equal(0, exitCode);
		// "once" loads a.gen once, by its full path, and goes on to b.gen; a text has no path.
		Assert.Contains("alpha beta gamma delta 2\n", output);
		// Every write to the console ends with an extra blank line, hence the doubled "\n" in
		// these checks.
		Assert.Contains("<line one>\n\n", output);
		Assert.Contains("<line two>\n\n", output);
	}

	[Fact]
	public void WritesAFileTheConsoleAndMemory()
	{
		var folder = Folder(("script.gen", """
			proc Main()
			{
				out ("class A", newline, "{", newline +, "void F()", newline, "{", newline +2 "\t",
					section "body", "return;", newline, endsection, newline,
					indent -2, "}", newline -, "}", newline) to file("out\\A.cs");
				out lang Text "to console" to console;
				out "to debug" to debug;
				out "again to console" to console;
			}
			"""));

		var (exitCode, output) = Run(folder);

		Assert.Equal(0, exitCode);
		// Lines end in CR LF. "newline +" adds four spaces after the break; "newline +2 "\t"" adds
		// two tab levels on top; "indent -2" and "newline -" take them off again. A section is
		// written as "#section body", its text, then "#endsection ".
		Assert.Equal(
			"class A\r\n{\r\n    void F()\r\n    {\r\n    \t\t#section body return;\r\n    \t\t#endsection \r\n    }\r\n}\r\n\r\n\r\n",
			File.ReadAllText(Path.Combine(folder, "out", "A.cs")));
		// The log names only the file, not the out folder it was written to.
		Assert.Contains("Creating 'A.cs'...", output);
		Assert.Contains("to console\n\n", output);
		Assert.Contains("'Debug' created.", output);
		// Closing the console output leaves the console open for the next write.
		Assert.Contains("again to console\n\n", output);

		// Nothing reads the memory buffer back; ConsoleMode echoes what a provider writes.
		BaseTextOutputProvider.ConsoleMode = true;
		// The flag is static, so the finally block must reset it even when the run throws.
		try
		{
			(exitCode, output) = ScriptRunner.Run("proc Main() { out \"to memory\" to memory(\"buffer\"); }");
		}
		finally
		{
			BaseTextOutputProvider.ConsoleMode = false;
		}
		Assert.Equal(0, exitCode);
		Assert.Contains("Creating 'buffer'...\n", output);
		Assert.Contains("to memory\n\n", output);
		Assert.Contains("'buffer' created.", output);
	}

	[Fact]
	public void IndentCommandsChangeTheLevelsOfOneWrite()
	{
		// First write: "indent +3 "-"" makes "---b"; "indent -" leaves "--c"; "newline -2" breaks
		// after c and drops to level 0 for "d"; "indent +" then puts four spaces before "e".
		var (exitCode, output) = ScriptRunner.Run("""
			proc Main()
			{
				out ("a", newline, indent +3 "-", "b", newline, indent -, "c", newline -2, "d", newline, indent +, "e") to console;
				out "f", indent +, newline, "g" to console;
			}
			""");

		Assert.Equal(0, exitCode);
		// "indent -" drops one level; "indent +" adds four spaces; each top-level write starts at level 0.
		Assert.Contains("a\n---b\n--c\nd\n    e\n\n", output);
		Assert.Contains("f\n\n\n\n\n\n\ng\n\n", output);
	}

	[Fact]
	public void AHandEditedSectionIsKeptAndNestedSectionsAreRefused()
	{
		var folder = Folder(("script.gen", """
			proc Main()
			{
				out ("{", newline +, section "my part", "generated", newline, endsection, newline -, "}",
					section "line", "one", endsection) to file("out.txt");
			}
			"""));
		var file = Path.Combine(folder, "out.txt");

		Assert.Equal(0, Run(folder).ExitCode);
		// The space in the section name "my part" is written as an underscore.
		Assert.Equal("{\r\n    #section my_part generated\r\n    #endsection \r\n}#section line one#endsection \r\n\r\n", File.ReadAllText(file));

		// Both sections are edited by hand, and my_part gains a second line.
		var edited = File.ReadAllText(file).Replace("generated", "edited\r\n    more").Replace("one", "two");
		File.WriteAllText(file, edited);
		// The second run reads back a file that was itself produced by a run, so the hand-edited
		// text must survive repeated generation unchanged.
		Run(folder);
		Run(folder);
		// Lines kept inside a section end with CR LF, as the writer's lines do.
		Assert.Equal(edited, File.ReadAllText(file));

		var (nested, output) = ScriptRunner.Run("""
			proc Main()
			{
				out (section "a", "x", section "b") to console;
			}
			""");
		// A section opened inside another fails the whole run with exit code 1.
		Assert.Equal(1, nested);
		Assert.Contains("sections are not supported", output);
	}

	[Fact]
	public void OutIntoAppendsNodesThatAdoptOrKeepTheirParent()
	{
		var (exitCode, output) = ScriptRunner.Run("""
			def global Root { def Child; }
			def global Other = "o";
			proc Main()
			{
				out noadopt Other into Root\Child;
				out adopt Other into Root\Child;
				foreach ($c in Root\Child\*) out $c\value + " in " + $c\..\name to console;
			}
			""");

		Assert.Equal(0, exitCode);
		// With noadopt, Other keeps the document as its parent, and the document is named after
		// the script file; with adopt, Child becomes the parent.
		Assert.Contains("o in script.gen\n", output);
		Assert.Contains("o in Child\n", output);
	}

	[Fact]
	public void AMissingProviderLanguageOrInputFileFails()
	{
		ScriptRunner.AssertFails("proc Main() { out \"x\" to nowhere; }", "'nowhere'");
		ScriptRunner.AssertFails("proc Main() { in nowhere(\"x\"); }", "'nowhere'");
		ScriptRunner.AssertFails("proc Main() { in lang Nope text(\"x\"); }", "Language 'Nope' not found.");
		// A wildcard under a folder that doesn't exist fails with a message naming that path.
		ScriptRunner.AssertFails("proc Main() { in file(\"nowhere/*.gen\"); }", "nowhere");
	}
}
