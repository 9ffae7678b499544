// Stand-in: part of the small working replacement for the Modest.Automaton plug-in: JANI and the
// transformations.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Modest.Modularity;
using static Modest.Automaton.Model;

namespace Modest.Automaton;

public sealed class JaniToolchain : IInputToolchain, IOutputToolchain
{
    private static readonly Dictionary<string, string> Allowed = new Dictionary<string, string>
    {
        [""] = " jani-version name type actions constants variables automata system properties value initial-value kind base lower-bound upper-bound locations initial-locations edges location action guard destinations probability assignments ref exp op left right var elements syncs synchronise result automaton expression fun values states ",
        ["op"] = " ∧ ∨ ¬ = ≠ < ≤ > ≥ + - * / nondet filter Pmax Pmin U initial ",
        ["type"] = " dtmc mdp int real bool ",
        ["kind"] = " bounded ",
        ["base"] = " int ",
    };

    public Guid Id { get; } = new Guid("6C0E5A3B-2F41-4D8E-9B7A-1E3F5D2C4A60");

    public string Name => "JANI";

    public string[] FileExtensions { get; } = { ".jani" };

    public IParameterObject GetDefaultInputParameters() => null;

    public IParameterObject GetDefaultOutputParameters() => null;

    public IDictionary<string, Type> GetExperimentParameters(IParameterObject outputParameters, IModel model) => UndefinedConstants(model);

    public IModel Load(IParameterObject parameters, Stream[] streams, IEnumerable<string> fileNames, OperationState state, IErrorHandler errors)
    {
        try
        {
            var jani = JsonNode.Parse(streams[0]).AsObject();
            Check(jani);
            var system = System(jani);
            var syncs = Items(jani["system"], "syncs").ToList();
            var expected = Items(system, "syncs").Where(s => syncs.Count > 0 || s["synchronise"].AsArray().Count(a => a != null) > 1).ToList();
            if (!JsonNode.DeepEquals(jani["system"]["elements"], system["elements"]) || syncs.Count != expected.Count || !syncs.All(s => expected.Any(e => JsonNode.DeepEquals(s, e))))
            {
                throw new NotSupportedException("composition other than synchronisation by action name");
            }
            if (!Items(jani, "properties").All(p => JsonNode.DeepEquals(p, Property(p["name"], Kind(p), Goal(p)))))
            {
                throw new NotSupportedException("property other than Pmax or Pmin of reaching a goal");
            }
            var variables = (JsonArray)(jani["variables"] ??= new JsonArray());
            foreach (var automaton in Items(jani, "automata"))
            {
                Items(automaton, "variables").ToList().ForEach(v => variables.Add(v.DeepClone()));
                automaton.AsObject().Remove("variables");
                var locations = Items(automaton, "locations").Select(l => (string)l["name"]).ToList();
                var variable = automaton["name"] + "_location";
                if (locations.Count > 1)
                {
                    var type = Object(("kind", "bounded"), ("base", "int"), ("lower-bound", 0), ("upper-bound", locations.Count - 1));
                    variables.Add(Object(("name", variable), ("type", type), ("initial-value", locations.IndexOf((string)automaton["initial-locations"][0]))));
                }
                foreach (var edge in Items(automaton, "edges"))
                {
                    if (locations.Count > 1)
                    {
                        edge["guard"] = Object(("exp", And(Operation("=", variable, locations.IndexOf((string)edge["location"])), Exp(edge, "guard"))));
                        Items(edge, "destinations").ToList().ForEach(d => d["assignments"] = Array(Items(d, "assignments").Append(Object(("ref", variable), ("value", locations.IndexOf((string)d["location"]))))));
                    }
                    edge["location"] = "l";
                    Items(edge, "destinations").ToList().ForEach(d => d["location"] = "l");
                }
                automaton["locations"] = new JsonArray(Object(("name", "l")));
                automaton["initial-locations"] = new JsonArray("l");
            }
            return new Model(jani, fileNames.First());
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            var line = (int)((exception as JsonException)?.LineNumber + 1 ?? 0);
            errors.Error(new DocumentLocation(fileNames.First(), line), (exception is JsonException ? "" : "unsupported JANI feature: ") + exception.Message);
            return null;
        }
    }

    public IModel Convert(IModel model, IParameterObject parameters, OperationState state, IErrorHandler errors)
    {
        var result = (Model)model;
        result.Jani["system"] = System(result.Jani);
        result.Text = result.Jani.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n";
        return result;
    }

    private static JsonObject System(JsonObject jani)
    {
        var automata = Items(jani, "automata").ToList();
        var syncs = Items(jani, "actions").Select(a => automata.Select(x => Items(x, "edges").Any(e => (string)e["action"] == (string)a["name"]) ? a["name"] : null).ToList())
            .Where(v => v.Any(a => a != null)).Select(v => Object(("synchronise", Array(v)), ("result", v.First(a => a != null)))).ToList();
        return Object(("elements", Array(automata.Select(a => Object(("automaton", a["name"]))))), ("syncs", syncs.Count == 0 ? null : Array(syncs)));
    }

    private static void Check(JsonNode node)
    {
        foreach (var item in node as JsonArray ?? new JsonArray())
        {
            Check(item);
        }
        foreach (var (key, value) in node as JsonObject ?? new JsonObject())
        {
            if (!Allowed[""].Contains(" " + key + " ") || (value is JsonValue && Allowed.ContainsKey(key) && !Allowed[key].Contains(" " + value + " ")))
            {
                throw new NotSupportedException("\"" + key + "\": " + value?.ToJsonString());
            }
            Check(value);
        }
    }
}

public sealed class ExperimentTransformation : ITransformation
{
    public Guid Id { get; } = new Guid("EFA1EAC4-3C59-44EE-8C2B-AB072CFDB278");

    public string Name => "Experiments";

    public IParameterObject GetDefaultParameters() => new ExperimentParameters();

    public IModel[] Transform(IModel[] models, IParameterObject parameters, OperationState state, IErrorHandler errors) =>
        Each(models, state, errors, model => ((ExperimentParameters)parameters).Experiments.Select(experiment =>
        {
            var result = model.Copy();
            Items(result.Jani, "constants").Where(c => experiment.ContainsKey((string)c["name"])).ToList().ForEach(c => c["value"] = JsonSerializer.SerializeToNode(experiment[(string)c["name"]]));
            return result;
        }));
}

public sealed class ExperimentParameters : ParameterObject
{
    public IExperiment[] Experiments { get; set; }

    public override void GetObjectData(SerializationInfo info, StreamingContext context) => info.AddValue("experiments", this.Experiments);

    public override void Load(IParameterObject parameters) => this.Experiments = ((ExperimentParameters)parameters).Experiments;

    public override object Clone() => new ExperimentParameters { Experiments = this.Experiments };
}

public sealed class FlattenTransformation : ITransformation
{
    public Guid Id { get; } = new Guid("44BFD4AE-505E-4C93-AB6C-F74C6301C1E7");

    public string Name => "Flatten";

    public IParameterObject GetDefaultParameters() => null;

    public IModel[] Transform(IModel[] models, IParameterObject parameters, OperationState state, IErrorHandler errors) => Each(models, state, errors, model =>
    {
        var automata = Items(model.Jani, "automata").ToList();
        var edges = automata.Select(a => Items(a, "edges").ToLookup(e => (string)e["action"] ?? "")).ToList();
        var joint = new List<JsonNode>();
        foreach (var action in edges.SelectMany(e => e.Select(g => g.Key)).Distinct())
        {
            var parts = edges.Where(e => e.Contains(action)).Select(e => e[action]).ToList();
            joint.AddRange(action == "" ? parts.SelectMany(p => p) : parts.Skip(1).Aggregate(parts[0], (product, part) => product.SelectMany(left => part.Select(right => Join(left, right))).ToList()));
        }
        var name = string.Join("_", automata.Select(a => a["name"]));
        model.Jani["automata"] = new JsonArray(Object(("name", name), ("locations", new JsonArray(Object(("name", "l")))), ("initial-locations", new JsonArray("l")), ("edges", Array(joint))));
        return new[] { model };
    });

    private static JsonNode Join(JsonNode left, JsonNode right)
    {
        var destinations = Items(left, "destinations").SelectMany(l => Items(right, "destinations").Select(r =>
        {
            var probability = Exp(l, "probability") == null || Exp(r, "probability") == null ? Exp(l, "probability") ?? Exp(r, "probability") : Operation("*", Exp(l, "probability"), Exp(r, "probability"));
            return Destination(probability, Items(l, "assignments").Concat(Items(r, "assignments")));
        }));
        return Edge(left["action"], And(Exp(left, "guard"), Exp(right, "guard")), destinations);
    }
}

/// <summary>
/// Replaces an assignment x := nondet v. φ by one edge for each value k of x, guarded by φ[v := k].
/// </summary>
public sealed class RemoveNondeterminismTransformation : ITransformation
{
    public Guid Id { get; } = new Guid("48CB372F-922C-4637-AC2A-25BD436D2233");

    public string Name => "Remove nondeterministic expressions";

    public IParameterObject GetDefaultParameters() => null;

    public IModel[] Transform(IModel[] models, IParameterObject parameters, OperationState state, IErrorHandler errors) => Each(models, state, errors, model =>
    {
        Items(model.Jani, "automata").ToList().ForEach(a => a["edges"] = Array(Items(a, "edges").SelectMany(e => Split(model.Jani, e))));
        return new[] { model };
    });

    private static IEnumerable<JsonNode> Split(JsonNode jani, JsonNode edge)
    {
        var assignment = Items(edge, "destinations").SelectMany(d => Items(d, "assignments")).FirstOrDefault(a => (string)(a["value"] as JsonObject)?["op"] == "nondet");
        if (assignment == null)
        {
            return new[] { edge };
        }
        var nondet = assignment["value"];
        var type = Items(jani, "variables").First(v => (string)v["name"] == (string)assignment["ref"])["type"];
        var bounds = new[] { type["lower-bound"], type["upper-bound"] }.Select(b => Number(Fold(Substitute(b, c => Items(jani, "constants").FirstOrDefault(k => (string)k["name"] == c)?["value"])))).ToList();
        if (bounds.Contains(null))
        {
            throw new NotSupportedException("the range of " + assignment["ref"] + " is not known; give its constants values with -E");
        }
        var values = type is JsonValue ? new JsonNode[] { false, true } : Enumerable.Range((int)bounds[0], (int)(bounds[1] - bounds[0] + 1)).Select(k => (JsonNode)k);
        return values.SelectMany(value =>
        {
            assignment["value"] = value;
            var copy = edge.DeepClone();
            copy["guard"] = Object(("exp", And(Exp(copy, "guard"), Substitute(nondet["exp"], name => name == (string)nondet["var"] ? value : null))));
            return Split(jani, copy);
        }).ToList();
    }
}

public sealed class OptimizeTransformation : ITransformation
{
    public Guid Id { get; } = new Guid("10D9051D-FA26-468F-B138-60F26C729037");

    public string Name => "Optimize";

    public IParameterObject GetDefaultParameters() => null;

    public IModel[] Transform(IModel[] models, IParameterObject parameters, OperationState state, IErrorHandler errors) => Each(models, state, errors, model =>
    {
        foreach (var automaton in Items(model.Jani, "automata"))
        {
            var edges = Items(automaton, "edges").Select(edge => (Guard: Fold(Exp(edge, "guard") ?? true), Edge: edge)).Where(e => !IsBool(e.Guard) || (bool)e.Guard);
            automaton["edges"] = Array(edges.Select(e => Edge(e.Edge["action"], IsBool(e.Guard) ? null : e.Guard, Items(e.Edge, "destinations")
                .Select(d => (Probability: Fold(Exp(d, "probability") ?? 1), Destination: d)).Where(d => Number(d.Probability) != 0)
                .Select(d => Destination(Number(d.Probability) == 1 ? null : d.Probability, Items(d.Destination, "assignments").Select(a => Object(("ref", a["ref"]), ("value", Fold(a["value"])))))))));
        }
        return new[] { model };
    });
}
