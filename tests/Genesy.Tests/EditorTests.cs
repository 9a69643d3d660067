/*
 * Drives an edit session over scripts written into a temporary folder and checks what the editor
 * library builds from them: the merged define tree, imports, variables in scope, definitions, the
 * instruction at a line, printed and written script text, and runs. Each test writes its files
 * with Write, which moves their write time forward so the next UpdateDefinesAsync reparses them.
 * It then opens a Session through Open, and edits and updates again. The constructor points the
 * shared log service at _log, where tests look for parse and file errors; one test swaps the log
 * and sets it back.
 */
using System.Globalization;
using Genesy.Core;
using Genesy.Core.Edit;
using Genesy.Nodes;
using Talnovia.ServiceModel;
using Xunit;

namespace Genesy.Tests;

/// <summary>
/// The editor library through its own calls: a session over the scripts of a temp folder.
/// </summary>
public class EditorTests
{
	/// <summary>
	/// A global type Shape and a global Shapes with two children of that type, valued 3 and 4.
	/// </summary>
	private const string Shapes = "def global Shape;\n\ndef global Shapes\n{\n\tdef Triangle : Shape = 3;\n\tdef Square : Shape = 4;\n}\n";

	private const string Main = """
		in lang Genesy file("Shapes.gen");

		def Shapes
		{
			def Hexagon : Shape = 6;
		}

		proc Main($label)
		{
			in lang TextLines text("red\ngreen") as $colors;
			var $total = 0;
			foreach ($shape in Shapes\*)
			{
				$total = $total + $shape\value;
			}
			out "sides: " + $total to file("out.txt");
		}
		""";

	private readonly StringWriter _log = new StringWriter();
	private int _saves;
	/// <summary>
	/// Each test instance gets its own new folder, so no test sees another's files.
	/// </summary>
	private readonly string _folder = Directory.CreateTempSubdirectory("genesy-editor-").FullName;

	public EditorTests()
	{
		Talnovia.ServiceModel.Context.Implement<IGenesyLog>(new GenesyTextWriterLog(_log));
		GenesyCore.Initialize();
	}

	/// <summary>
	/// The host's part: the session's files are the named ones of the folder, or all its scripts.
	/// </summary>
	private sealed class Session(string folder, params string[] files) : GenesyEditSession
	{
		/// <summary>
		/// Named files are resolved against the folder. With none named, every .gen file of the
		/// folder is a session file, including files written later in the test.
		/// </summary>
		protected override IEnumerable<string> EnumSessionFiles() =>
			files.Length > 0 ? files.Select(a => Path.Combine(folder, a)) : Directory.EnumerateFiles(folder, "*.gen");
	}

	private sealed class Host
	{
		[GenesyFunction("host.twice")]
		public long Twice(long value) => value * 2;
	}

	private string Write(string name, string text)
	{
		var file = Path.Combine(_folder, name);
		// Line breaks are written as "\n" so line and column positions match on any platform.
		File.WriteAllText(file, text.Replace("\r\n", "\n"));
		// Each save is later than the last parse, as an editor's save would be, however fast the test.
		File.SetLastWriteTime(file, DateTime.Now.AddSeconds(++_saves));
		return file;
	}

	private async Task<Session> Open(params string[] files)
	{
		var session = new Session(_folder, files);
		// Parses the session files and builds the define tree before the test reads it.
		await session.UpdateDefinesAsync(false);
		return session;
	}

	private static string Names(INodeEditElement element) => string.Join(",", element.Elements().Select(a => a.Name));

	private static string Print(GenesyElement element, string format)
	{
		var text = new StringWriter();
		element.ToString(new IndentTextWriter(text, "\t"), format);
		return text.ToString().Replace("\r\n", "\n");
	}

	[Fact]
	public async Task FollowsTheImportsAndBuildsTheModelTreeAgainAfterAnEdit()
	{
		var shapes = Write("Shapes.gen", Shapes);
		var main = Write("Main.gen", Main);
		var session = await Open("Main.gen");

		// Only Main.gen is named; Shapes.gen comes in through its import, which makes two updated
		// documents.
		Assert.Equal([Path.GetFullPath(shapes)], session.GetEditDocument(main).Imports);
		Assert.Equal(2, session.EnumEditDocuments().Count(a => a.Status == GenesyEditDocumentStatus.Update));
		Assert.Equal("Main,Shape,Shapes", Names(session.Global));
		Assert.Equal("Hexagon,Square,Triangle", Names(session.Global.FindChild("Shapes")));
		// A define in the edit tree lists its own name first, then its types.
		Assert.Equal(["Triangle", "Shape"], session.Global.FindChild("Shapes").FindChild("Triangle").Types);
		var hexagon = session.GetDocument(main).Content.OfType<GenesyDefine>().Single().Content.OfType<GenesyDefine>().Single();
		// Hexagon is written inside Main.gen's Shapes, and FindEditDefine finds it under the
		// merged Shapes node.
		Assert.Same(session.Global.FindChild("Shapes").FindChild("Hexagon"), session.FindEditDefine(hexagon));

		Write("Shapes.gen", Shapes.Replace("def Square", "def Pentagon : Shape = 5;\n\tdef Square"));
		await session.UpdateDefinesAsync(false);
		Assert.Equal("Hexagon,Pentagon,Square,Triangle", Names(session.Global.FindChild("Shapes")));

		// An override define replaces the earlier ones with its own children; a type inheriting it
		// keeps its own children too.
		Write("Shapes.gen", Shapes.Replace("Shape = 3;", "Shape { def Corner = 3; }") + "def override Shape\n{\n\tdef Sides = 0;\n}\n");
		await session.UpdateDefinesAsync(false);
		Assert.Equal("Sides", Names(session.Global.FindChild("Shape")));
		// Triangle inherits Shape, so it has its own Corner and also the Sides of the override.
		Assert.Equal("Corner,Sides", Names(session.Global.FindChild("Shapes").FindChild("Triangle")));
	}

	[Fact]
	public async Task GivesTheVariablesVisibleInsideALoopWithTheirTypes()
	{
		Write("Shapes.gen", Shapes);
		var main = Write("Main.gen", Main);
		var session = await Open();

		var variables = session.GetVariables(main, 14, 4).ToDictionary(a => a.Name);

		Assert.Equal(["colors", "label", "shape", "total"], variables.Keys.Order());
		Assert.Equal("Shape", variables["shape"].Type.Name);
		Assert.Equal("Integer", variables["total"].Type.Name);
		Assert.Equal(GenesyEditVariableType.Parameter, variables["label"].VariableType);
		// The text input is parsed and typed through the adapter of its nodes.
		Assert.Equal(GenesyEditVariableType.ParseInput, variables["colors"].VariableType);
		Assert.Equal("TextLines", variables["colors"].Type.Name);
		Assert.Equal(2, variables["colors"].Type.Elements().Count());

		// A lookup on another thread, made while a lookup of the same variable is under way, types it too.
		var copy = Write("Copy.gen", "proc Main()\n{\n\tin lang TextLines wait(\"red\") as $lines;\n\tvar $copy = $lines;\n\tout $copy to console;\n}\n");
		await session.UpdateDefinesAsync(false);
		string? Type() => session.GetVariables(copy, 5, 2).Single(a => a.Name == "copy").Type?.Name;
		string? other = null;
		var thread = new Thread(() => other = Type());
		// The first time the "wait" input reads, it starts the other thread and waits for it, so
		// the second lookup runs entirely inside the first. If that lookup reads the input too,
		// the thread is no longer Unstarted, and the callback returns at once.
		Context.ForService<IGenesyInputProvider>().Register(new WaitingInput(() => { if (thread.ThreadState == ThreadState.Unstarted) { thread.Start(); thread.Join(); } }), "wait");
		Assert.Equal("TextLines", Type());
		Assert.Equal("TextLines", other);
	}

	/// <summary>
	/// The text input, calling back before it reads, as a slow source would let another thread in.
	/// </summary>
	private sealed class WaitingInput(Action wait) : StringInputProvider
	{
		protected override IEnumerable<TextReader> CreateTextReaders(string settings)
		{
			wait();
			return base.CreateTextReaders(settings);
		}
	}

	[Fact]
	public async Task FindsTheDefinitionsOfANameInEveryScriptAndTheInstructionAtALine()
	{
		var shapes = Write("Shapes.gen", Shapes);
		var main = Write("Main.gen", Main);
		var session = await Open("Main.gen");

		var definitions = session.GetAllDefinitions("Shapes").Select(a => (GenesyEditCore.GetDocument(a).FileName, a.ParseNode.TextStart.LineIndex));
		Assert.Equal([(Path.GetFullPath(main), 3), (Path.GetFullPath(shapes), 3)], definitions.OrderBy(a => a.FileName));

		var instruction = GenesyEditCore.GetInstructionAt(session.GetDocument(main).ParseNode, 14);
		Assert.Equal("$total = ($total + $shape\\value)", Print((GenesyElement)instruction.Node.Tag, "H"));
		Assert.Equal((14, 3), (instruction.StartPosition.LineIndex, instruction.StartPosition.LineColumnIndex));
	}

	[Fact]
	public async Task RunsTheMainOfAFile()
	{
		Write("Shapes.gen", Shapes);
		var main = Write("Main.gen", Main);
		var session = await Open();

		await session.ExecuteAsync(main);

		// The three shapes sum to 3 + 4 + 6 = 13.
		Assert.Equal("sides: 13", File.ReadAllText(Path.Combine(_folder, "out.txt")).Trim());

		// A host object's marked methods are functions of the script.
		Services.GlobalCatalog.RegisterObject(new Host());
		await session.ExecuteAsync(Write("Host.gen", "proc Main() { out host.twice(4) to file(\"host.txt\"); }"));
		Assert.Equal("8", File.ReadAllText(Path.Combine(_folder, "host.txt")).Trim());

		// The run's model, walked as edit elements while the run is on.
		session.GetDocument(main).Execute(GenesyNullExecutionControl.Instance, () =>
		{
			// In the run's model a define lists only its types, not its own name, and Triangle has
			// no children.
			var shapes = GenesyContext.Current.RootNode().Require<INodeEditElement>().FindChild("Shapes");
			Assert.Equal("Hexagon,Square,Triangle", string.Join(",", shapes.Elements().Select(a => a.Name).Order()));
			Assert.Equal(["Shape"], shapes.FindChild("Triangle").Types);
			Assert.Empty(shapes.FindChild("Triangle").Elements());
			Assert.Equal("Shapes", shapes.FindChild("Triangle").Parent.Name);
		});
	}

	[Fact]
	public async Task PrintsAHeaderAndWritesScriptTextThatParsesAsWrittenByHand()
	{
		Write("Shapes.gen", Shapes);
		var main = Write("Main.gen", Main);
		var session = await Open();

		Assert.Equal("proc global Main($label)", Print(session.GetDocument(main).Content.OfType<GenesyFunction>().Single(), "H"));

		var text = new StringWriter();
		new GenesyTextWriter(text).WriteInclude("Shapes.gen").WriteDefine("Pentagon", 5, "String", types: "Shape").WriteProperty("Color", "a \"b\"", "String");
		var written = Write("written.gen", text.ToString());
		var document = session.GetDocument(written, update: true);
		Assert.Equal(Path.GetFullPath(Path.Combine(_folder, "Shapes.gen")), GenesyEditCore.GetStaticInputSettings(document.Content.OfType<GenesyIn>().Single()));
		var byHand = session.GetDocument(Write("hand.gen", "def Pentagon : Shape > String = 5;"), update: true);
		// The written define and the hand-written one print alike in the "F" form, so the writer's
		// text parses as the hand-written one does.
		Assert.Equal(Print(byHand.Content.Single(), "F"), Print(document.Content.OfType<GenesyDefine>().Single(), "F"));
		Assert.Equal("a \"b\"", ((Genesy.Core.Expression.GenesyLiteralExpression)document.Content.OfType<GenesyProperty>().Single().InitExpression).Value);

		// A number is written with '.' whatever the culture.
		var culture = CultureInfo.CurrentCulture;
		// de-DE writes decimals with a comma, so the '.' checked below shows the writer does not
		// follow the current culture.
		CultureInfo.CurrentCulture = new CultureInfo("de-DE");
		var half = new StringWriter();
		new GenesyTextWriter(half).WriteDefine("Half", 0.5);
		CultureInfo.CurrentCulture = culture;
		Assert.EndsWith("def Half = 0.5;", half.ToString());
	}

	[Fact]
	public async Task FollowsImportCyclesAndWildcardsOnceAndDropsDocumentsNoLongerReached()
	{
		Directory.CreateDirectory(Path.Combine(_folder, "Parts"));
		Write("A.gen", "in lang Genesy file(\"B.gen\");\ndef global A;\n");
		// A and B import each other, and B also takes every script of Parts through a wildcard;
		// all four defines reach the tree.
		Write("B.gen", "in lang Genesy file(\"A.gen\");\nin lang Genesy file(\"Parts/*.gen\");\ndef global B;\n");
		Write(Path.Combine("Parts", "C.gen"), "def global C;\n");
		Write(Path.Combine("Parts", "D.gen"), "def global D;\n");
		var session = await Open("A.gen");
		Assert.Equal("A,B,C,D", Names(session.Global));
		// A different spelling of A.gen, through ".." and in another letter case, reaches the same
		// document.
		Assert.Same(session.GetEditDocument(Path.Combine(_folder, "A.gen")), session.GetEditDocument(Path.Combine(_folder, "Parts", "..", "a.GEN")));

		Write("B.gen", "def global B;\n");
		await session.UpdateDefinesAsync(false);
		// Once B stops importing them, C and D are no longer reached and leave the session.
		Assert.Equal(["A.gen", "B.gen"], session.EnumEditDocuments().Select(a => Path.GetFileName(a.FileName)).Order());
	}

	[Fact]
	public async Task KeepsTheTreeWhileTheDefinesAreUnchangedAndWhatParsesOfABrokenScript()
	{
		Write("Shapes.gen", Shapes);
		var session = await Open();
		var tree = session.Global;
		Write("Shapes.gen", Shapes.Replace("= 3", "= 5"));
		await session.UpdateDefinesAsync(false);
		// Only a value changed, so the tree object is kept rather than rebuilt.
		Assert.Same(tree, session.Global);

		// The editor keeps the statements before a syntax error.
		var broken = Write("Broken.gen", "def global Good;\ndef global Broken\n{\n\tdef = ;\n}\n");
		await session.UpdateDefinesAsync(false);
		Assert.Equal(GenesyEditDocumentStatus.Update, session.GetEditDocument(broken).Status);
		Assert.True(session.GetDocument(broken).IsPartial);
		// Good, which comes before the error, is in the tree; Broken, whose body holds the error,
		// is not.
		Assert.Equal("Good,Shape,Shapes", Names(session.Global));
		Assert.Contains("Broken.gen(4,6): syntax error", _log.ToString());

		var missing = new Session(_folder, "Missing.gen");
		await missing.UpdateDocumentsAsync(false);
		Assert.Equal(GenesyEditDocumentStatus.Error, missing.GetEditDocument(Path.Combine(_folder, "Missing.gen")).Status);
		Assert.Contains("Missing.gen", _log.ToString());

		// A save made while the parse runs, here as it logs the error, is parsed at the next update.
		Context.Implement<IGenesyLog>(new SaveOnError(() => Write("Broken.gen", "def global Fixed;\n")));
		Write("Broken.gen", "def = ;\n");
		// The first update parses "def = ;" and logs the error, and logging it rewrites Broken.gen
		// with a later save time. The second update sees that save and parses the fixed text.
		await session.UpdateDefinesAsync(false);
		await session.UpdateDefinesAsync(false);
		Assert.Equal("Fixed,Shape,Shapes", Names(session.Global));
		Context.Implement<IGenesyLog>(new GenesyTextWriterLog(_log));
	}

	/// <summary>
	/// A log that saves a script when an error is logged, as an editor would while a parse runs.
	/// </summary>
	private sealed class SaveOnError(Action save) : ServiceObject, IGenesyLog
	{
		public void Clear() { }
		public void Write(string text, GenesyLogCategory category) { }
		public void WriteException(Exception ex) => save();
	}

	[Fact]
	public async Task BindsTheVariablesAndReservedNamesOfEachScopeTheNearestFirst()
	{
		var file = Write("Scopes.gen", """
			def global Item;
			def global Box
			{
				def Part : Item = 1;
			}
			def global Other
			{
				transform Item
				{
					var $t = 1;
				}
			}
			proc Count($kind, $start) { out $kind to console; }
			proc Main($x, $y)
			{
				var $x = "text";
				foreach (Box\*)
				{
					var $z = $y;
				}
				Box
				{
					var $w = 1;
				};
			}
			""");
		var session = await Open();
		// Lists the variables in scope at column 3 of a line as "name:kind:type", sorted, so
		// lookup order does not matter.
		string At(int line) => string.Join(" ", session.GetVariables(file, line, 3).Select(a => $"{a.Name}:{a.VariableType}:{a.Type?.Name}").Order());

		// The first type lookup of a built-in name already finds it; the arguments of an earlier proc are not seen.
		Assert.Equal("x:Variable:String y:Parameter:", At(16));
		Assert.Equal("x:Parameter: y:Parameter:", At(15));
		Assert.Equal("in:Reserved:Other out:Reserved:Item t:Variable:Integer this:Reserved:Other", At(10));
		Assert.Equal("this:Reserved:Part", At(4).Split(' ').Last());
		// A foreach without a variable binds $this as a variable of the element type, Part. $z
		// stays untyped because $y has no type.
		Assert.Equal("this:Variable:Part x:Variable:String y:Parameter: z:Variable:", At(19));
		// Inside a node block, $this is reserved and typed by that node, Box.
		Assert.Equal("this:Reserved:Box w:Variable:Integer x:Variable:String y:Parameter:", At(23));
	}
}
