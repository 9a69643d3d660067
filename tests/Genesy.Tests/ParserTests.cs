/*
 * Parses scripts straight into GenesyDocument trees and checks the elements built, the source
 * printed back and the positions given for errors. Parse registers a console log and initializes
 * the core on each call, so every test can parse with no setup of its own. Print writes a document
 * back as source in the "F" format. The round-trip theory parses each sample, prints it and parses
 * the print again. For samples that run, it also compares the messages both versions write, after
 * Messages strips the log timestamps and everything from the statistics on.
 */
using System.Text.RegularExpressions;
using Genesy.CommandLine;
using Genesy.Core;
using Genesy.Core.Expression;
using Genesy.Nodes;
using Xunit;

namespace Genesy.Tests;

public class ParserTests
{
	/// <summary>
	/// The sample scripts are read from a Scripts\Parser folder next to the test assembly.
	/// </summary>
	private static readonly string Scripts = Path.Combine(AppContext.BaseDirectory, "Scripts", "Parser");

	/// <summary>
	/// With the default Error flag, the first syntax or lexical error throws
	/// GenesyLanguageException; with Progress, the result is a partial document.
	/// </summary>
	private static GenesyDocument Parse(TextReader reader, LanguageParseFlags flags = LanguageParseFlags.Error)
	{
		Talnovia.ServiceModel.Context.Implement<IGenesyLog>(new GenesyConsoleLog());
		GenesyCore.Initialize();
		return (GenesyDocument)GenesyCore.GetParser(GenesyUsage.Execution).Parse(reader, flags);
	}

	private static string Print(GenesyDocument document)
	{
		var writer = new StringWriter();
		document.ToString(new IndentTextWriter(writer), "F");
		return writer.ToString();
	}

	[Fact]
	public void BuildsTheElementsAndExpressionsOfAScript()
	{
		// A real file is parsed so that the document's FileName can be checked against its path.
		var file = Path.Combine(Directory.CreateTempSubdirectory("genesy-").FullName, "elements.gen");
		File.WriteAllText(file, "// elements\nproc Main($a)\n{\n\tdef global Palette { def Red = 10; }\n\tforeach ($c in Palette\\*)\n\t\tif (not ($c\\value > 5) and $a or $a) out $a - 1 - 2, ($a + 1) * 2 to console;\n}\n");
		GenesyDocument document;
		using (var reader = new StreamReader(file))
			document = Parse(reader);

		Assert.Equal(file, document.FileName);
		var main = Assert.IsType<GenesyFunction>(Assert.Single(document.Content));
		Assert.Equal("Main", main.Identifier.Static);
		Assert.Equal("a", Assert.Single(main.FormalArguments).Name);
		Assert.Same(main, main.ParseNode.Tag);
		// Lines and columns count from 1, so "proc" at the start of the script's second line is
		// (2, 1).
		Assert.Equal((2, 1), (main.ParseNode.TextStart.LineIndex, main.ParseNode.TextStart.LineColumnIndex));

		var palette = Assert.IsType<GenesyDefine>(main.Content[0]);
		Assert.Equal("Palette", palette.Identifier.Static);
		Assert.True(palette.IsGlobal);
		var red = Assert.IsType<GenesyDefine>(Assert.Single(palette.Content));
		// An integer literal is held as a long, hence 10L.
		Assert.Equal(10L, Assert.IsType<GenesyLiteralExpression>(red.Expression).Value);

		var loop = Assert.IsType<GenesyForeach>(main.Content[1]);
		Assert.Equal("c", loop.Identifier);
		var path = Assert.IsType<GenesyNavigationReference>(Assert.IsType<GenesyReferenceExpression>(loop.Expression).Reference).Path;
		// "Palette\*" gives a Specific step for the name, then an Any step for the wildcard.
		Assert.Equal([GenesyNavigationItemType.Specific, GenesyNavigationItemType.Any], path.Select(a => a.ItemType));

		// "and" binds tighter than "or"; "not" takes the parenthesised group.
		var test = Assert.IsType<GenesyIf>(Assert.Single(loop.Block.Content));
		Assert.Equal((6, 3), (test.ParseNode.TextStart.LineIndex, test.ParseNode.TextStart.LineColumnIndex));
		var or = Assert.IsType<GenesyLogicalExpression>(test.Condition);
		Assert.Equal(GenesyLogicalOperator.Or, or.Operator);
		var and = Assert.IsType<GenesyLogicalExpression>(or.Left);
		Assert.Equal(GenesyLogicalOperator.And, and.Operator);
		Assert.IsType<GenesyGroupExpression>(Assert.IsType<GenesyUnaryExpression>(and.Left).Right);

		// "-" nests to the left; a group keeps "+" under "*".
		var output = Assert.IsType<GenesyOut>(Assert.Single(test.TrueBlock.Content));
		Assert.Equal("console", output.TargetModule);
		// "$a - 1 - 2" parses as (($a - 1) - 2): the outer right side is the literal 2 and its
		// left side is another subtraction.
		var minus = Assert.IsType<GenesyMathExpression>(output.Expressions[0]);
		Assert.Equal(2L, Assert.IsType<GenesyLiteralExpression>(minus.Right).Value);
		Assert.Equal(GenesyMathOperator.Subtract, Assert.IsType<GenesyMathExpression>(minus.Left).Operator);
		var times = Assert.IsType<GenesyMathExpression>(output.Expressions[1]);
		Assert.Equal(GenesyMathOperator.Multiply, times.Operator);
		Assert.IsType<GenesyMathExpression>(Assert.Single(Assert.IsType<GenesyGroupExpression>(times.Left).Expressions));
	}

	[Theory]
	[InlineData("all-forms.gen", false)]
	[InlineData("example1.gen", true)]
	[InlineData("example2.gen", true)]
	[InlineData("example3.gen", true)]
	public void PrintsSourceThatParsesAgainAndRunsTheSame(string script, bool runs)
	{
		var source = File.ReadAllText(Path.Combine(Scripts, script));
		var printed = Print(Parse(new StringReader(source)));
		// Parsing the printed text again throws if printing produced anything the grammar rejects.
		Parse(new StringReader(printed));

		// all-forms.gen holds every form of the grammar and is not meant to run.
		if (runs)
			Assert.Equal(Messages(source), Messages(printed));
	}

	/// <summary>
	/// What a run of the script wrote to the console and the log, without the log's times and the
	/// statistics.
	/// </summary>
	private static string Messages(string script)
	{
		var (exitCode, output) = ScriptRunner.Run(script);
		// Passing the output as the message shows the script's errors when a sample fails to run.
		Assert.True(exitCode == 0, output);
		// Cuts the text at "Elements:" to drop the statistics, then strips from each line the time
		// prefix that ends in " : ".
		return Regex.Replace(output[..output.IndexOf("Elements:")], @"^[\d:.]+ \([\d.]+s\) % \([\d.]+s\) : ", "", RegexOptions.Multiline);
	}

	[Fact]
	public void ReportsTheLineAndColumnOfASyntaxError()
	{
		var file = Path.Combine(Directory.CreateTempSubdirectory("genesy-").FullName, "broken.gen");
		File.WriteAllText(file, "proc Main\n{\n\tout \"a\";\n\tvar $x = 1 foo;\n}\n");
		using (var reader = new StreamReader(file))
		{
			var error = Assert.Throws<GenesyLanguageException>(() => Parse(reader));
			Assert.Equal("broken.gen(4,13): syntax error: ';' expected, found 'foo'", error.Message);
			Assert.Equal((4, 13), (error.Position.LineIndex, error.Position.LineColumnIndex));
			Assert.Equal(file, error.FileName);
		}

		// A lexical error points at the token it cannot read.
		var unterminated = Assert.Throws<GenesyLanguageException>(() => Parse(new StringReader("def A = 1;\ndef B = \"open;\n")));
		Assert.Equal((2, 9), (unterminated.Position.LineIndex, unterminated.Position.LineColumnIndex));

		// The editor's Progress parse keeps what was read before the error.
		var partial = Parse(new StringReader("def A = 1;\ndef B = ;\n"), LanguageParseFlags.Progress);
		Assert.True(partial.IsPartial);
		Assert.Equal("A", Assert.IsType<GenesyDefine>(partial.Content[0]).Identifier.Static);
	}
}
