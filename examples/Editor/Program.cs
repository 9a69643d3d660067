// An editor host for the Genesy editor library, doing the host's part and no more: it hands the
// library a session over a folder of scripts and a log, then asks what an editor asks.
//
//   dotnet run --project examples/Editor -- examples/Editor
//
// The scripts of the folder are copied to a temporary folder first, because the example edits one.
using Genesy.Core;
using Genesy.Core.Edit;
using Genesy.Nodes;

var source = args.Length > 0 ? args[0] : ".";
var folder = Directory.CreateTempSubdirectory("genesy-editor-").FullName;
foreach (var file in Directory.EnumerateFiles(source, "*.gen"))
	File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
var main = Path.Combine(folder, "main.gen");
var shapes = Path.Combine(folder, "shapes.gen");

Talnovia.ServiceModel.Context.Implement<IGenesyLog>(new GenesyTextWriterLog(Console.Out));
GenesyCore.Initialize();
var session = new FolderSession(folder);

// Parses the documents, follows their imports and builds the global model tree.
await session.UpdateDefinesAsync(false);

Title("Documents");
foreach (var document in session.EnumEditDocuments())
	Console.WriteLine($"{Path.GetFileName(document.FileName)}: {document.Status}, imports [{string.Join(", ", document.Imports.Select(Path.GetFileName))}]");

Title("Model tree");
PrintTree(session.Global, 0);

Title("Definitions of Shapes");
foreach (var define in session.GetAllDefinitions("Shapes"))
{
	var start = define.ParseNode.TextStart;
	Console.WriteLine($"{Path.GetFileName(GenesyEditCore.GetDocument(define).FileName)} ({start.LineIndex},{start.LineColumnIndex}): {Print(define, "H")}");
	Console.WriteLine($"  in the model tree: {string.Join(", ", session.FindEditDefine(define).Elements().Select(a => a.Name))}");
}

// A position inside the loop of main.gen, where the editor's cursor would be.
var lines = File.ReadAllLines(main);
var line = Array.FindIndex(lines, a => a.Contains("out $shape")) + 1;
var column = lines[line - 1].IndexOf("out") + 1;

Title($"Variables at main.gen ({line},{column})");
foreach (var variable in session.GetVariables(main, line, column))
{
	var type = variable.Type;
	Console.WriteLine($"${variable.Name} ({variable.VariableType}): {type?.Name ?? "?"} [{string.Join(", ", type?.Elements().Select(a => a.Name) ?? [])}]");
}

Title($"Instruction at main.gen line {line - 1}");
var instruction = GenesyEditCore.GetInstructionAt(session.GetDocument(main).ParseNode, line - 1);
Console.WriteLine($"({instruction.StartPosition.LineIndex},{instruction.StartPosition.LineColumnIndex})-({instruction.EndPosition.LineIndex},{instruction.EndPosition.LineColumnIndex}): {Print((GenesyElement)instruction.Node.Tag, "H")}");

Title("ExecuteAsync(main.gen)");
await session.ExecuteAsync(main);

Title("main.gen printed back");
Console.WriteLine(Print(session.GetDocument(main), "F"));

Title("Written with GenesyTextWriter");
var text = new StringWriter();
new GenesyTextWriter(text).WriteInclude("shapes.gen").WriteDefine("Pentagon", 5, types: "Shape").WriteProperty("Color", "blue", "String");
Console.WriteLine(text);

// The user edits shapes.gen; the next update parses it again and rebuilds the tree.
File.WriteAllText(shapes, File.ReadAllText(shapes).Replace("def Square : Shape = 4;", "def Square : Shape = 4;\n\tdef Pentagon : Shape = 5;"));

Title("shapes.gen after the edit");
Console.WriteLine(Print(session.GetDocument(shapes, update: true), "F"));

await session.UpdateDefinesAsync(false);
Title("Model tree after the edit");
PrintTree(session.Global, 0);

Directory.Delete(folder, true);

static void Title(string title) => Console.WriteLine($"\n== {title} ==");

static string Print(GenesyElement element, string format)
{
	var text = new StringWriter();
	element.ToString(new IndentTextWriter(text, "\t"), format);
	return text.ToString();
}

static void PrintTree(INodeEditElement element, int depth)
{
	foreach (var child in element.Elements())
	{
		Console.WriteLine($"{new string(' ', depth * 2)}{child.Name} : {string.Join(", ", child.Types)}");
		PrintTree(child, depth + 1);
	}
}

/// <summary>
/// The session over the scripts of one folder: they are the files the editor has open.
/// </summary>
class FolderSession(string folder) : GenesyEditSession
{
	protected override IEnumerable<string> EnumSessionFiles() => Directory.EnumerateFiles(folder, "*.gen");
}
