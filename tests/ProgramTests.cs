/*
 * Tests the moconv converter end to end by calling its Main through reflection inside a fresh
 * temporary folder, with console input, output and error swapped for in-memory text. Each test
 * first gets two JANI files written by the constructor and then checks the messages or the written
 * file. The sample model has two automata, P and Q, that share action a, a constant N with no
 * value, a zero-probability destination, an always-false guard and a nondet assignment, so each
 * converter option has something to change.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Xunit;

namespace Modest.Tests;

public sealed class ProgramTests : IDisposable
{
    /// <summary>
    /// Constant N has no value, so any run that needs it must supply one with -E. P's edge from s
    /// has three destinations with probabilities 0.5, 0.5 and 0, and the first of them assigns 1 +
    /// 1 to x. P's edge from t has the guard false. Q's guard is true ∧ x &gt; 0, and its
    /// assignment picks a v with v &lt; 2.
    /// </summary>
    private const string Model = """
        {"jani-version":1,"name":"m","type":"mdp","actions":[{"name":"a"}],"constants":[{"name":"N","type":"int"}],
        "variables":[{"name":"x","type":{"kind":"bounded","base":"int","lower-bound":0,"upper-bound":2},"initial-value":0}],
        "automata":[{"name":"P","locations":[{"name":"s"},{"name":"t"}],"initial-locations":["s"],"edges":[
        {"location":"s","action":"a","guard":{"exp":{"op":"<","left":"x","right":"N"}},"destinations":[{"location":"t","probability":{"exp":0.5},
        "assignments":[{"ref":"x","value":{"op":"+","left":1,"right":1}}]},{"location":"s","probability":{"exp":0.5}},{"location":"s","probability":{"exp":0}}]},
        {"location":"t","guard":{"exp":false},"destinations":[{"location":"s"}]}]},
        {"name":"Q","locations":[{"name":"l"}],"initial-locations":["l"],"edges":[{"location":"l","action":"a","guard":{"exp":{"op":"∧","left":true,"right":{"op":">","left":"x","right":0}}},
        "destinations":[{"location":"l","assignments":[{"ref":"x","value":{"op":"nondet","var":"v","exp":{"op":"<","left":"v","right":2}}}]}]}]}],
        "system":{"elements":[{"automaton":"P"},{"automaton":"Q"}],"syncs":[{"synchronise":["a","a"],"result":"a"}]},
        "properties":[{"name":"goal","expression":{"op":"filter","fun":"values","values":{"op":"Pmax","exp":{"op":"U","left":true,"right":{"op":"=","left":"x","right":2}}},"states":{"op":"initial"}}}]}
        """;

    /// <summary>
    /// Each test instance creates its own temporary folder, and Dispose deletes it again.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;

    public ProgramTests()
    {
        // Relative names such as out.jani and model.jani resolve inside the temporary folder from
        // here on.
        Directory.SetCurrentDirectory(this.folder);
        File.WriteAllText("model.jani", Model);
        // The first Replace removes the action from Q's edge; only Q's edge has the text "l"
        // directly before "action". The second Replace turns the sync into a, null. After both,
        // action a is used by P alone.
        File.WriteAllText("apart.jani", Model.Replace("\"l\",\"action\":\"a\",", "\"l\",").Replace("\"a\",\"a\"", "\"a\",null"));
    }

    public void Dispose() => Directory.Delete(this.folder, true);

    [Theory]
    [InlineData("--help")]
    [InlineData("-?")]
    public void HelpListsOptionsAndFormalisms(string option)
    {
        // The output must contain both formalism lines, the one naming only JANI and the one
        // naming JANI and UPPAAL.
        var output = Run("", option).Output;
        Assert.Contains("Input:\n  --input-formalism, -IF <formalism>\n", output);
        Assert.Contains("Formalisms: JANI\n", output);
        Assert.Contains("Formalisms: JANI, UPPAAL\n", output);
    }

    [Theory]
    [InlineData("No input files specified.\n")]
    [InlineData("File \"x.jani\" not found.\nUse", "x.jani", "-O", "out.jani")]
    [InlineData("No output files specified.\nUse", "model.jani")]
    [InlineData("Cannot write to file \"no/out.jani\".\nUse", "model.jani", "-O", "no/out.jani")]
    [InlineData("Unknown option --bogus.", "model.jani", "--bogus", "-O", "out.jani")]
    [InlineData("Missing component is 11111111-2222-3333-4444-555555555555.", "model.jani", "-O", "out.jani", "-IF", "11111111-2222-3333-4444-555555555555")]
    public void UsageErrorsWriteNothing(string message, params string[] args)
    {
        // Errors only has to contain the message, so any text that follows "Use" may vary.
        Assert.Contains(message, Run("", args).Errors);
        Assert.False(File.Exists("out.jani"));
    }

    [Fact]
    public void JaniKeepsTheModelWithOneLocationEach()
    {
        Assert.EndsWith("Done.\n", Run("", "model.jani", "-O", "out.jani").Output);
        // P's two locations become a variable P_location with range 0 to 1, listed after x. Q has
        // one location, so its automaton and the system block must come out unchanged.
        Assert.Equal("P_location 1", Written()["variables"][1]["name"] + " " + Written()["variables"][1]["type"]["upper-bound"]);
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse(Model)["automata"][1], Written()["automata"][1]));
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse(Model)["system"], Written()["system"]));
    }

    [Theory]
    [InlineData("", "N=3")]
    [InlineData("model.jani: error: \"q=1\": q is not a constant without value.\nmodel.jani: error: \"N=1.5\": not a value of the constant's type.\n", "q=1, N=1.5")]
    [InlineData("model.jani: error: unsupported JANI feature: \"rewards\": []\n", "N=1", "\"rewards\":[],")]
    public void ExperimentsGiveConstantsValues(string errors, string experiment, string insertion = "")
    {
        // Insert at index 1 places the text right after the opening brace, so "rewards" becomes
        // the first member. An empty insertion leaves the model as it was.
        File.WriteAllText("model.jani", Model.Insert(1, insertion));
        Assert.Equal(errors, Run("", "model.jani", "-O", "out.jani", "-E", experiment).Errors);
        // When no errors are expected, N must be written as 3. When errors are expected, out.jani
        // must not exist at all.
        Assert.Equal(errors == "" ? "3" : null, File.Exists("out.jani") ? Written()["constants"][0]["value"].ToJsonString() : null);
    }

    [Theory]
    [InlineData("n", "old", "-O")]
    [InlineData("y", "{", "-O")]
    [InlineData("", "{", "-Y", "-O")]
    public void OverwritingAsksUnlessToldNotTo(string answer, string start, params string[] options)
    {
        File.WriteAllText("out.jani", "old");
        var output = Run(answer, options.Prepend("model.jani").Append("out.jani").ToArray()).Output;
        // Only the plain "-O" case, with one option, may ask before overwriting. With -Y no
        // question appears, and an "n" answer leaves the old content "old" in place.
        Assert.Equal(options.Length == 1, output.StartsWith("Overwrite \"out.jani\"? (y/n) "));
        Assert.StartsWith(start, File.ReadAllText("out.jani"));
    }

    [Fact]
    public void FormalismsCanBeNamed()
    {
        File.Move("model.jani", "model.txt");
        // The .txt extension names no formalism, so both formalisms are given by name, once in
        // lower case and once in upper case.
        Assert.EndsWith("Done.\n", Run("", "model.txt", "-IF", "jani", "-OF", "JANI", "-O", "out.txt").Output);
    }

    [Fact]
    public void FlattenJoinsTheEdgesOfSharedActions()
    {
        Run("", "model.jani", "-O", "out.jani", "-F");
        var edges = Written()["automata"].AsArray().Single()["edges"];
        // The values are joined into one string so a single comparison checks all of them: the
        // single automaton has 2 edges, the first guard is a conjunction whose right side ends in
        // Q's ">", and that edge has 3 destinations, the first of which has 3 assignments.
        Assert.Equal("2 ∧ > 3 3", edges.AsArray().Count + " " + edges[0]["guard"]["exp"]["op"] + " " + edges[0]["guard"]["exp"]["right"]["right"]["op"] + " " + edges[0]["destinations"].AsArray().Count + " " + edges[0]["destinations"][0]["assignments"].AsArray().Count);
    }

    [Fact]
    public void RemoveNondetMakesAnEdgeForEachValue()
    {
        Run("", "model.jani", "-O", "out.jani", "--remove-nondet");
        // x ranges over 0 to 2, so v gets three edges. Each edge's guard holds the chosen value,
        // and its assignment sets x to that same value, which gives the pairs 00, 11 and 22.
        Assert.Equal("001122", string.Concat(Written()["automata"][1]["edges"].AsArray().Select(e => e["guard"]["exp"]["right"]["left"] + "" + e["destinations"][0]["assignments"][0]["value"])));
    }

    [Fact]
    public void OptimizeFoldsLiteralsAndDropsWhatCannotHappen()
    {
        Run("", "model.jani", "-O", "out.jani", "-X");
        var automata = Written()["automata"];
        // The zero-probability destination is dropped, leaving 2. P's edge with the guard false
        // disappears, so Single succeeds.
        Assert.Equal(2, automata[0]["edges"].AsArray().Single()["destinations"].AsArray().Count);
        // 1 + 1 is folded to 2, and true ∧ x > 0 shrinks to just its > comparison.
        Assert.Equal("2 >", automata[0]["edges"][0]["destinations"][0]["assignments"][0]["value"] + " " + automata[1]["edges"][0]["guard"]["exp"]["op"]);
    }

    [Theory]
    [InlineData("apart.jani: error: constant N has no value; set it with -E\n", "apart.jani")]
    [InlineData("model.jani: error: action a is shared by several automata; use --flatten\n", "model.jani", "-E", "N=2")]
    [InlineData("", "model.jani", "-E", "N=2", "-F")]
    public void UppaalNeedsValuesAndNoSharedActions(string errors, params string[] args)
    {
        // Every case removes nondet assignments and writes two outputs, out.xml and out.q. The
        // cases fail, in order, on the missing constant, then on the shared action, and pass once
        // flattening joins the automata.
        Assert.Equal(errors, Run("", args.Concat(new[] { "--remove-nondet", "-O", "out.xml", "out.q" }).ToArray()).Errors);
        // Flattening leaves one automaton, so one template is expected. In the failing cases no
        // template may exist.
        Assert.Equal(errors == "" ? 1 : 0, File.Exists("out.xml") ? XDocument.Load("out.xml").Root.Elements("template").Count() : 0);
    }

    [Fact]
    public void UppaalHasTemplatesBranchpointsAndQueries()
    {
        Run("", "apart.jani", "-E", "N=2", "--remove-nondet", "-O", "out.xml", "out.q");
        var templates = XDocument.Load("out.xml").Root.Elements("template").ToList();
        Assert.Equal(2, templates.Count);
        // P's first edge has three destinations, so it goes through a branchpoint named after the
        // automaton and the edge index 0.
        Assert.Equal("P_b0", templates[0].Element("branchpoint").Attribute("id").Value);
        Assert.Equal(new[] { "0.5", "0.5", "0" }, templates[0].Descendants("label").Where(l => l.Attribute("kind").Value == "probability").Select(l => l.Value));
        // The Pmax property becomes an "E<>" query, and the JANI "=" is printed as "==".
        Assert.Equal("E<> x == 2\n", File.ReadAllText("out.q"));
    }

    private static JsonNode Written() => JsonNode.Parse(File.ReadAllText("out.jani"));

    private static (string Output, string Errors) Run(string input, params string[] args)
    {
        var (output, errors) = (new StringWriter(), new StringWriter());
        Console.SetOut(output);
        Console.SetError(errors);
        Console.SetIn(new StringReader(input));
        // Main is private and static, so it is reached through reflection. The args array is
        // wrapped in an object array so that it travels as one argument.
        Assembly.Load("moconv").GetType("Modest.Executables.Moconv.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
        return (output.ToString(), errors.ToString());
    }
}
