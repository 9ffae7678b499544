// Stand-in: a small working replacement for the Modest.Uppaal plug-in, writing a UPPAAL subset
// (.xml model, .q queries).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Modest.Automaton;
using Modest.Modularity;
using static Modest.Automaton.Expressions;
using static Modest.Automaton.Model;

namespace Modest.Uppaal;

public sealed class UppaalToolchain : IOutputToolchain
{
    public Guid Id { get; } = new Guid("D3A7E915-6B2C-4F08-8E4D-2C5B9F1A7E36");

    public string Name => "UPPAAL";

    public string[] FileExtensions { get; } = { ".xml", ".q" };

    public IParameterObject GetDefaultOutputParameters() => null;

    public IDictionary<string, Type> GetExperimentParameters(IParameterObject outputParameters, IModel model) => UndefinedConstants(model);

    public IModel Convert(IModel model, IParameterObject parameters, OperationState state, IErrorHandler errors)
    {
        var jani = ((Model)model).Jani;
        var automata = Items(jani, "automata").ToList();
        var nta = new XElement("nta");
        return Report(model, errors, () =>
        {
            var constant = UndefinedConstants(model).Keys.FirstOrDefault();
            var action = Items(jani, "actions").FirstOrDefault(a => automata.Count(x => Items(x, "edges").Any(e => (string)e["action"] == (string)a["name"])) > 1);
            if (constant != null || action != null)
            {
                throw new NotSupportedException(constant != null ? "constant " + constant + " has no value; set it with -E" : "action " + action["name"] + " is shared by several automata; use --flatten");
            }
            nta.Add(new XElement("declaration", string.Concat(Items(jani, "constants").Select(c => "const " + ((string)c["type"]).Replace("real", "double") + " " + c["name"] + " = " + Print(c["value"]) + ";\n")
                .Concat(Items(jani, "variables").Select(v => (v["type"] is JsonValue ? "bool " : "int[" + Print(v["type"]["lower-bound"]) + "," + Print(v["type"]["upper-bound"]) + "] ") + v["name"] + " = " + Print(v["initial-value"]) + ";\n")))));
            foreach (var automaton in automata)
            {
                var location = automaton["name"] + "_l";
                var edges = Items(automaton, "edges").Select((e, i) => (Edge: e, Branchpoint: Items(e, "destinations").Count() > 1 ? automaton["name"] + "_b" + i : null)).ToList();
                var transitions = edges.SelectMany(e => e.Branchpoint == null
                    ? new[] { Transition(location, location, Exp(e.Edge, "guard"), Items(e.Edge, "destinations").Single(), false) }
                    : Items(e.Edge, "destinations").Select(d => Transition(e.Branchpoint, location, null, d, true)).Prepend(Transition(location, e.Branchpoint, Exp(e.Edge, "guard"), null, false)));
                nta.Add(new XElement("template", new XElement("name", automaton["name"]), new XElement("location", new XAttribute("id", location), new XElement("name", "l")),
                    edges.Where(e => e.Branchpoint != null).Select(e => new XElement("branchpoint", new XAttribute("id", e.Branchpoint))), new XElement("init", new XAttribute("ref", location)), transitions));
            }
            nta.Add(new XElement("system", "system " + string.Join(", ", automata.Select(a => a["name"])) + ";"));
            ((Model)model).Text = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" + nta + "\n";
            ((Model)model).PropertiesText = string.Concat(Items(jani, "properties").Select(p => ((string)Kind(p) == "Pmax" ? "E<> " : "A<> ") + Print(Goal(p)) + "\n"));
        }) ? model : null;
    }

    private static XElement Transition(string source, string target, JsonNode guard, JsonNode destination, bool weighted)
    {
        var labels = new Dictionary<string, string>
        {
            ["guard"] = guard == null ? null : Print(guard),
            ["assignment"] = destination == null ? null : string.Join(", ", Items(destination, "assignments").Select(a => a["ref"] + " = " + Print(a["value"]))),
            ["probability"] = weighted ? Print(Exp(destination, "probability") ?? 1) : null,
        };
        return new XElement("transition", new XElement("source", new XAttribute("ref", source)), new XElement("target", new XAttribute("ref", target)),
            labels.Where(l => !string.IsNullOrEmpty(l.Value)).Select(l => new XElement("label", new XAttribute("kind", l.Key), l.Value)));
    }
}
