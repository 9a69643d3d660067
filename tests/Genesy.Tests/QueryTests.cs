using Xunit;

namespace Genesy.Tests;

public class QueryTests
{
	// A shop of typed nodes shared by the scripts below; "Note" is not an Item.
	private const string Model = """
		def String;
		def Item;
		def Label : String;
		def Fruit : Item;

		""";

	private const string Shop = """
			def global Shop
			{
				def content Fruits
				{
					def Apple : Fruit { def price = 3; def color = "red"; }
					def Pear : Fruit { def price = 5; def color = "green"; }
				}
				def Plum : Item { def price = 2; }
				def Note = "not an item";
			}

		""";

	private static string Run(string body, params string[] functions)
	{
		var (exitCode, output) = ScriptRunner.Run(Model + string.Join("\n", functions) + "\nproc Main()\n{\n" + Shop + body + "\n}\n");
		Assert.True(exitCode == 0, output);
		return output;
	}

	private static void AssertFails(string body, string message)
	{
		ScriptRunner.AssertFails(Model + "proc Main()\n{\n" + Shop + body + "\n}\n", message);
	}

	[Fact]
	public void QueriesTheModelFromTheStart()
	{
		var output = Run("""
			var $s = "";
			foreach ($n in Shop\Fruits\*[$this\price\value > 3]) $s = $s + $n\name + ",";
			foreach ($n in Shop\Plum|Note) $s = $s + $n\name + ",";
			out "q " + $s + (Shop\Fruits\Apple\price\value * 2 + 1) to console;
			""");

		Assert.Contains("q Pear,Plum,Note,7\n", output);
	}

	[Fact]
	public void TransformsAndFiltersFromTheStart()
	{
		var output = Run("""
			def global Box
			{
				filter #Item { out $in; out Shop\Plum; }
				out Shop\Fruits\Apple;
			}
			out "t " + (Shop\Fruits\Apple : Label) + " " + list.count(Box\*) to console;
			""", "def Fruit { transform Label { out $in\\name + \" label\"; } }");

		Assert.Contains("t Apple label 2\n", output);
	}

	[Fact]
	public void NavigatesByModeItemAndFilter()
	{
		var output = Run("""
			def global Tree { def N { def N { def leaf = 1; } } }
			var $s = "";
			foreach ($n in Shop\!#Item) $s = $s + $n\name + ",";
			foreach ($n in Shop\!Plum) $s = $s + $n\name + ",";
			foreach ($n in Shop\*[#Item]) $s = $s + $n\name + ",";
			foreach ($n in (Tree\N\N\\..)\*) $s = $s + $n\name + ",";
			foreach ($n in (Tree\\N)\*) $s = $s + $n\name + ",";
			out "nav " + $s to console;
			var $a = Shop\Fruits\Pear;
			out "items " + Shop\Fruits\*[1]\name + " " + $a\..\name + " " + $a\.\name + " " + $a\@price + " " + Shop\Fruits\Apple\@@color to console;
			out "group " + (Shop\Fruits\Apple, $a)\color\value to console;
			var $m = [Item, Label];
			var $k = node Temp($x) { def twice = $x * 2; };
			var $p = ($k, "x");
			out "refs " + (Shop\Plum is #Item) + (Shop\Plum is Item) + (Shop\Plum has price) + (Shop\Note has price) + ($m is #Label) + (Shop\Fruits\* has (Shop\Fruits\Apple)) + (Shop\Fruits\* has (Shop\Plum)) + " " + $k(4)\twice\value + " " + $p(5)\twice\value to console;
			def global Hot;
			tag on Shop\Plum Hot;
			var $t = "";
			foreach ($n in Shop\&Hot) $t = $t + $n\name + ",";
			foreach ($n in Shop\!&Hot) $t = $t + $n\name + ",";
			out "tags " + $t + (Shop\Plum is &Hot) + (Shop\Note is &Hot) to console;
			""");

		// "\\" gathers every step, from the source up to the root or down to the last level.
		Assert.Contains("nav Fruits,Note,Fruits,Note,Plum,N,N,Tree,script.gen,Tree,N,N,\n", output);
		Assert.Contains("items Pear Fruits Pear 5 red\n", output);
		Assert.Contains("group redgreen\n", output);
		// A plain name matches the name only; "#" also matches the types.
		// A call on a mixed value instantiates its nodes too.
		Assert.Contains("refs TrueFalseTrueFalseTrueTrueFalse 8 10\n", output);
		Assert.Contains("tags Plum,Fruits,Note,TrueFalse\n", output);
	}

	[Fact]
	public void CollectsFromContentChildrenAndCollectors()
	{
		var output = Run("""
			def global Pool { def A : Item; def B : Item; }
			def global Store
			{
				def content Fruits { def Apple : Fruit { def content Seeds { def Seed : Item; } } }
				collector ($skip) of #Item { foreach ($x in Pool\*) if ($x\name != $skip) out $x; }
			}
			var $s = "";
			foreach ($n in collect #Item on Store with ("A")) $s = $s + $n\name + ",";
			$s = $s + "|";
			foreach ($n in collect recursive #Item on Store) $s = $s + $n\name + ",";
			$s = $s + "|";
			foreach ($n in collect distinct #Fruit on Store, Store) $s = $s + $n\name + ",";
			out "collect " + $s to console;
			""");

		// Content children decline a collect with arguments; the collector takes its default without them.
		Assert.Contains("collect B,|A,B,Apple,Seed,|Apple,\n", output);
	}

	[Fact]
	public void SelectsCachesAndAppliesTransforms()
	{
		var output = Run("""
			def global Leek : Veg;
			def global Kiwi : Ripe;
			def global Lime : Fruit, Label;
			out "1 " + (Shop\Fruits\Apple : Circle) + "/" + (Shop\Fruits\Apple : Shape) to console;
			out "2 " + (Kiwi : Label) + "/" + (Kiwi : Label) to console;
			out "3 " + (Shop\Fruits\Pear : Tag) + "/" + (Shop\Fruits\Pear : Tag) to console;
			out "4 " + (Shop\Fruits\Pear : Label use Fancy) + "/" + (Kiwi : Code) + "/" + (Leek : Label) + "/" + (Shop\Fruits\Pear : Fruit use Pet) + "/" + (Lime : Code) to console;
			var $c = Shop\Fruits\Pear : Card;
			out "5 " + $c\title\value + " " + ($c : Fruit)\name + " " + (Shop\Fruits\Pear : Plate ? Fruit) to console;
			""",
			"def Shape : String; def Circle : Shape; def Tag : String; def Code : String; def Card { def title; } def Plate;",
			"def Proxy { transform Label { out \"proxy\"; } }",
			"def Veg { transform Label by Proxy; }",
			"def global Fruit {",
			" transform Circle { out \"circle\"; } transform Shape { out \"shape\"; }",
			" transform Label { info \"label run\"; out $in\\name; } transform nocache Tag { info \"tag run\"; out \"tag\"; }",
			" transform Label identifier Fancy { out \"fancy\"; } transform unchecked Fruit identifier Pet { out \"pet\"; } transform Code through Label;",
			" transform direct Card { def title = \"card \" + $in\\name; } transform direct oneway Plate; }",
			"def Ripe : Fruit { transform Label { out \"ripe+\" + ($in : base); } }",
			"transform twoway Label { out \"loose\"; }");

		// The nearest target type wins; a derived source's transform wins and reaches the base one
		// with "base", which is not cached under the caller's key; "use" runs the named transform even
		// to a type the node already has; "through" runs the Label
		// transform again for Code; a result is cached unless nocache; a direct transform of a
		// global define casts back unless oneway; a two-way transform outside a define has no
		// define to cast back to.
		Assert.Contains("1 circle/shape\n", output);
		Assert.Contains("2 ripe+Kiwi/ripe+Kiwi\n", output);
		Assert.Equal(3, output.Split("label run").Length);
		Assert.Equal(3, output.Split("tag run").Length);
		Assert.Contains("3 tag/tag\n", output);
		// A node that is already a Label needs no Label transform for "through".
		Assert.Contains("4 fancy/ripe+Kiwi/proxy/pet/\n", output);
		Assert.Contains("5 card Pear Pear False\n", output);
	}

	[Fact]
	public void CastsByKind()
	{
		var output = Run("""
			var $l : Label = Shop\Fruits\Apple;
			var $c = Shop\Fruits\Apple : Card { def extra = "blk"; };
			out "cast " + $l + " " + (Shop\Fruits\Apple ? Label) + (Shop\Plum ? Label) + " [" + (Shop\Plum :? Label) + "] " + (Shop\Plum :: price) to console;
			out "by " + (Shop\Plum : Label by Shop\Fruits\Apple) + " " + $c\title\value + $c\extra\value + "[" + (Shop\Fruits\Apple : Card)\extra\value + "]" to console;
			""",
			"def Card { def title; }",
			"def Fruit { transform Label { out $in\\name + \" label\"; } transform explicit Card { out Card { def title = \"card\"; }; } }");

		Assert.Contains("cast Apple label TrueFalse [] 2\n", output);
		// The plain cast does not get the cached result of the cast with a type block.
		Assert.Contains("by Plum label cardblk[]\n", output);
	}

	[Fact]
	public void FiltersChildrenAndValues()
	{
		var output = Run("""
			def global Rec { filter recursive #Item { if ($in\name == "Apple") out Shop\Plum; else out Shop\Note; } out Shop\Fruits\Apple; }
			def global Two { filter #Item { out $in; } filter #Fruit { out Shop\Plum; } filter #Item Named { out Shop\Note; } out Shop\Fruits\Pear; }
			def global V { filter value #String { out "[" + $in + "]"; } }
			def global V = "v";
			out "f " + Rec\*\name + " " + Two\*\name + " " + @V + " " + reference filter Named on Two to console;
			""");

		// A recursive filter passes a new node through every filter again; a named filter is not applied.
		Assert.Contains("f Note Plum [v] #Item\n", output);
	}

	[Fact]
	public void EvaluatesOperatorsByPrecedence()
	{
		var output = Run("""
			var $d;
			var $t;
			$d = dynamic Shop\Plum\price\value + 1;
			$t = static Shop\Plum\price\value + 1;
			Shop\Plum\price = 10;
			var $f = ($a, $b) => $a * $b;
			var $i = inline proc ($q) { return $q + 1; };
			out "p " + (1 + 2 * 3 - 4 / 2) + " " + (10 - 4 - 3) + " " + (7 mod 3) + " " + (2 + 3 == 5 and 1 > 2 or not false) + " " + (1.5 + 1) to console;
			out "v " + $d + " " + $t + " " + $f(2, 3) + " " + $i(1) + " " + map(2) { 1 => "one", 2 => "two", default => "many" } + map(9) { 1 => "one", default => "many" } + map(9) { default => "any" } + " " + (null == null) + " \"q\"\t\\" to console;
			""");

		Assert.Contains("p 5 3 1 True 2.5\n", output);
		Assert.Contains("v 11 3 6 2 twomanyany True \"q\"\t\\\n", output);
	}

	[Fact]
	public void ReportsTheMistakesItChecks()
	{
		AssertFails("out (null < 1) to console;", "Left operand is null or is not comparable.");
		AssertFails("var $x = base;", "Base reference are supported only inside dynamic functions.");
		AssertFails("var $a = Shop\\Plum; out ($a : base) to console;", "'$a' is not a valid source for a base transform.");
		AssertFails("out (Shop\\Plum : base) to console;", "Base cast require a variable source.");
		AssertFails("out (Shop\\Plum : Label through Item) to console;", "Cast Through is not implemented.");
		AssertFails("out (Shop\\Plum : Label) to console;", "Cannot cast node 'Plum' to type '#Label'.");
		AssertFails("out (\"a\" - 1) to console;", "Subtract operator is not supported.");
	}
}
