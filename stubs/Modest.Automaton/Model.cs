// Stand-in: a small working replacement for the Modest.Automaton plug-in, for a subset: the
// common model, JANI, the transformations and the expression module.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Modest.Modularity;

namespace Modest.Automaton;

/// <summary>
/// A JANI model in normal form, and the text that an output toolchain made of it.
/// </summary>
public sealed class Model : IModel, IDocument
{
    public Model(JsonObject jani, string fileName)
    {
        this.Jani = jani;
        this.FileName = fileName;
        this.OriginalDocument = this;
    }

    public JsonObject Jani { get; }

    public string FileName { get; }

    public IDocument OriginalDocument { get; private init; }

    public string Text { get; set; }

    public string PropertiesText { get; set; }

    public IDocument ToDocument(IParameterObject parameters, OperationState state, IErrorHandler errors) => this;

    public bool Save(Stream[] streams, IEnumerable<string> fileNames, OperationState state, IErrorHandler errors)
    {
        foreach (var (stream, name) in streams.Zip(fileNames))
        {
            stream.Write(Encoding.UTF8.GetBytes((name.EndsWith(".q") ? this.PropertiesText : this.Text) ?? ""));
        }
        return true;
    }

    public Model Copy() => new Model((JsonObject)this.Jani.DeepClone(), this.FileName) { OriginalDocument = this.OriginalDocument };

    public static IDictionary<string, Type> UndefinedConstants(IModel model)
    {
        return Items(((Model)model).Jani, "constants").Where(c => c["value"] == null).ToDictionary(c => (string)c["name"], c => (string)c["type"] == "int" ? typeof(int) : (string)c["type"] == "real" ? typeof(double) : typeof(bool));
    }

    public static IModel[] Each(IModel[] models, OperationState state, IErrorHandler errors, Func<Model, IEnumerable<Model>> step)
    {
        var results = new List<IModel>();
        var ok = models.All(m => !state.CancellationToken.IsCancellationRequested && Report(m, errors, () => results.AddRange(step(((Model)m).Copy()))));
        return ok ? results.ToArray() : null;
    }

    public static bool Report(IModel model, IErrorHandler errors, Action action)
    {
        try
        {
            action();
            return true;
        }
        catch (NotSupportedException exception)
        {
            errors.Error(new DocumentLocation(model.OriginalDocument), exception.Message);
            return false;
        }
    }

    public static IEnumerable<JsonNode> Items(JsonNode node, string key) => node[key] as JsonArray ?? new JsonArray();

    public static JsonObject Object(params (string Key, JsonNode Value)[] members) => new JsonObject(members.Where(m => m.Value != null).Select(m => KeyValuePair.Create(m.Key, Own(m.Value))));

    public static JsonArray Array(IEnumerable<JsonNode> items) => new JsonArray(items.Select(Own).ToArray());

    public static JsonObject Operation(string op, JsonNode left, JsonNode right) => Object(("op", op), ("left", left), ("right", right));

    public static JsonNode And(JsonNode left, JsonNode right) => left == null ? right : right == null ? left : Operation("∧", left, right);

    public static JsonNode Exp(JsonNode node, string key) => node?[key]?["exp"];

    public static JsonObject Edge(JsonNode action, JsonNode guard, IEnumerable<JsonNode> destinations) =>
        Object(("location", "l"), ("action", action), ("guard", guard == null ? null : Object(("exp", guard))), ("destinations", Array(destinations)));

    public static JsonObject Destination(JsonNode probability, IEnumerable<JsonNode> assignments) =>
        Object(("location", "l"), ("probability", probability == null ? null : Object(("exp", probability))), ("assignments", Array(assignments)));

    public static JsonObject Property(JsonNode name, JsonNode kind, JsonNode goal)
    {
        var values = Object(("op", kind), ("exp", Operation("U", true, goal)));
        return Object(("name", name), ("expression", Object(("op", "filter"), ("fun", "values"), ("values", values), ("states", Object(("op", "initial"))))));
    }

    public static JsonNode Kind(JsonNode property) => property["expression"]["values"]["op"];

    public static JsonNode Goal(JsonNode property) => property["expression"]["values"]["exp"]["right"];

    public static bool IsBool(JsonNode node) => node?.GetValueKind() is JsonValueKind.True or JsonValueKind.False;

    public static double? Number(JsonNode node) => node?.GetValueKind() == JsonValueKind.Number ? double.Parse(node.ToJsonString(), CultureInfo.InvariantCulture) : null;

    public static JsonNode Substitute(JsonNode expression, Func<string, JsonNode> lookup)
    {
        if (expression is JsonObject operation)
        {
            return new JsonObject(operation.Select(m => KeyValuePair.Create(m.Key, m.Key is "op" or "var" ? m.Value.DeepClone() : Substitute(m.Value, lookup))));
        }
        return ((expression.GetValueKind() == JsonValueKind.String ? lookup((string)expression) : null) ?? expression).DeepClone();
    }

    public static JsonNode Fold(JsonNode expression)
    {
        var op = (string)(expression as JsonObject)?["op"];
        if (op is null or "nondet")
        {
            return expression.DeepClone();
        }
        if (op == "¬")
        {
            var operand = Fold(expression["exp"]);
            return IsBool(operand) ? !(bool)operand : Object(("op", op), ("exp", operand));
        }
        var left = Fold(expression["left"]);
        var right = Fold(expression["right"]);
        var (a, b) = (Number(left), Number(right));
        var literal = IsBool(left) ? left : IsBool(right) ? right : null;
        if (op is "∧" or "∨" && literal != null)
        {
            return (bool)literal == (op == "∧") ? (literal == left ? right : left) : literal;
        }
        if (op is "=" or "≠" && IsBool(left) && IsBool(right))
        {
            return ((bool)left == (bool)right) == (op == "=");
        }
        if (a == null || b == null || (op == "/" && b == 0))
        {
            return Operation(op, left, right);
        }
        return op switch { "+" => a + b, "-" => a - b, "*" => a * b, "/" => a / b, "<" => a < b, "≤" => a <= b, ">" => a > b, "≥" => a >= b, "=" => a == b, _ => a != b };
    }

    private static JsonNode Own(JsonNode node) => node?.Parent == null ? node : node.DeepClone();
}

public static class Expressions
{
    private static readonly string[][] Levels = { new[] { "∨" }, new[] { "∧" }, new[] { "=", "≠" }, new[] { "<", "≤", ">", "≥" }, new[] { "+", "-" }, new[] { "*", "/" } };
    private static readonly Dictionary<string, string> Spellings = new Dictionary<string, string> { ["∧"] = "&&", ["∨"] = "||", ["¬"] = "!", ["="] = "==", ["≠"] = "!=", ["≤"] = "<=", ["≥"] = ">=" };

    /// <summary>
    /// Prints an expression, in parentheses where its operator binds less than the level.
    /// </summary>
    public static string Print(JsonNode expression, int level = 0)
    {
        var op = (string)(expression as JsonObject)?["op"];
        var opLevel = System.Array.FindIndex(Levels, l => l.Contains(op));
        if (op == null || op == "¬")
        {
            return op == null ? (expression.GetValueKind() == JsonValueKind.String ? (string)expression : expression.ToJsonString()) : Spellings[op] + Print(expression["exp"], Levels.Length);
        }
        if (opLevel < 0)
        {
            throw new NotSupportedException("nondeterministic expressions cannot be written here; use --remove-nondet");
        }
        var text = Print(expression["left"], opLevel) + " " + Spellings.GetValueOrDefault(op, op) + " " + Print(expression["right"], opLevel + 1);
        return opLevel < level ? "(" + text + ")" : text;
    }
}
