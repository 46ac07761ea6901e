/*
 * Turns behavior-tree JSON text into a tree of node objects, throwing FormatException on the first
 * structural problem it finds. Parse checks the text and root, then ParseNode reads each object's
 * "kind" and builds the matching node, recursing through ParseChildren or ParseSingleChild for
 * nested objects. Probabilistic and Condition nodes get their own helpers; Condition checks are
 * turned into delegates once, at parse time. The small Get helpers treat a missing or wrongly
 * typed property as null, and the callers decide whether that means a default or an error.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using NorraTia.Application.CausalRules.BehaviorTree.Composite;
using NorraTia.Application.CausalRules.BehaviorTree.Decorator;
using NorraTia.Application.CausalRules.BehaviorTree.Leaf;

namespace NorraTia.Application.CausalRules.BehaviorTree.Parsing;

/// <summary>ADR-0190 — parses the schema-validated BehaviorTreeJson DSL into a node tree.</summary>
public static class BehaviorTreeJsonParser
{
    public static IBehaviorTreeNode Parse(string json)
    {
        // Empty or whitespace text is rejected before parsing, so JsonNode.Parse never sees it.
        if (string.IsNullOrWhiteSpace(json)) throw new FormatException("BehaviorTreeJson is empty");
        JsonNode? root;
        // Parse errors are rethrown as FormatException, so callers only have to catch one
        // exception type for every kind of bad input.
        try { root = JsonNode.Parse(json); }
        catch (System.Text.Json.JsonException ex) { throw new FormatException($"BehaviorTreeJson is not valid JSON: {ex.Message}", ex); }
        // This also rejects the literal text null, for which JsonNode.Parse returns null instead
        // of an object.
        if (root is not JsonObject obj) throw new FormatException("BehaviorTreeJson root must be an object");
        return ParseNode(obj);
    }

    private static IBehaviorTreeNode ParseNode(JsonObject obj)
    {
        // The kind match is exact and case-sensitive: "sequence" falls through to the unknown-kind
        // error. Delay, Cooldown and Wait default a missing or non-integer simMinutes to 0, while
        // Repeat requires its count. A Trigger payload is deep-cloned so that the node does not
        // share a parent with the source document.
        var kind = GetString(obj, "kind") ?? throw new FormatException("Node missing 'kind' property");
        return kind switch
        {
            "Sequence" => new SequenceNode(ParseChildren(obj, kind)),
            "Selector" => new SelectorNode(ParseChildren(obj, kind)),
            "Parallel" => new ParallelNode(ParseChildren(obj, kind), ParsePolicy(obj)),
            "Repeat" => new RepeatNode(ParseSingleChild(obj, kind), GetInt(obj, "count") ?? throw new FormatException($"Repeat requires an integer 'count'")),
            "Probabilistic" => ParseProbabilistic(obj),
            "Delay" => new DelayDecorator(ParseSingleChild(obj, kind), GetInt(obj, "simMinutes") ?? 0),
            "Condition" => ParseCondition(obj),
            "Inverter" => new InverterDecorator(ParseSingleChild(obj, kind)),
            "Cooldown" => new CooldownDecorator(ParseSingleChild(obj, kind), GetInt(obj, "simMinutes") ?? 0),
            "Effect" => new EffectNode(ParseMutations(obj)),
            "Trigger" => new TriggerNode(GetString(obj, "eventType") ?? throw new FormatException("Trigger requires 'eventType'"), obj["payload"]?.DeepClone()),
            "Wait" => new WaitNode(GetInt(obj, "simMinutes") ?? 0),
            "AssertState" => new AssertStateNode(
                GetString(obj, "stateName") ?? throw new FormatException("AssertState requires 'stateName'"),
                GetString(obj, "entityRef") ?? throw new FormatException("AssertState requires 'entityRef'")),
            _ => throw new FormatException($"Unknown behavior-tree node kind: '{kind}'"),
        };
    }

    private static IEnumerable<IBehaviorTreeNode> ParseChildren(JsonObject obj, string kind)
    {
        // Child order in the array is kept, and an empty array is accepted and gives a composite
        // with no children.
        if (obj["children"] is not JsonArray arr) throw new FormatException($"{kind} requires a 'children' array");
        var children = new List<IBehaviorTreeNode>();
        foreach (var item in arr)
        {
            if (item is not JsonObject childObj) throw new FormatException($"{kind} child must be an object");
            children.Add(ParseNode(childObj));
        }
        return children;
    }

    private static IBehaviorTreeNode ParseSingleChild(JsonObject obj, string kind)
    {
        // A missing or non-object "child" is an error; the child is parsed recursively with the
        // same rules as the root.
        if (obj["child"] is not JsonObject childObj) throw new FormatException($"{kind} requires a 'child' object");
        return ParseNode(childObj);
    }

    private static ParallelNode.Policy ParsePolicy(JsonObject obj)
    {
        // If the policy is absent, or is not a JSON string, GetString returns null, and that means
        // RequireAll.
        var name = GetString(obj, "policy");
        return name switch
        {
            null or "RequireAll" => ParallelNode.Policy.RequireAll,
            "RequireAny" => ParallelNode.Policy.RequireAny,
            _ => throw new FormatException($"Parallel 'policy' must be RequireAll or RequireAny (got '{name}')"),
        };
    }

    private static ProbabilisticNode ParseProbabilistic(JsonObject obj)
    {
        // The seed is used both to build the Random and as a value stored on the node, so the same
        // seed always replays the same draws and can be written back out by the serializer.
        var seed = GetInt(obj, "seed") ?? throw new FormatException("Probabilistic node requires an integer 'seed' (ADR-0192 determinism — seedless probabilistic rules are not reproducible)");
        if (obj["children"] is not JsonArray arr) throw new FormatException("Probabilistic requires a 'children' array");
        var children = new List<(double, IBehaviorTreeNode)>();
        foreach (var item in arr)
        {
            if (item is not JsonObject childObj) throw new FormatException("Probabilistic child must be an object");
            // Each array entry is a wrapper object holding a numeric "weight" and the real node
            // under "child", for example {"weight":0.3,"child":{...}}.
            var weight = GetDouble(childObj, "weight") ?? throw new FormatException("Probabilistic child requires a numeric 'weight'");
            if (childObj["child"] is not JsonObject entryChildObj) throw new FormatException("Probabilistic child requires a 'child' object");
            children.Add((weight, ParseNode(entryChildObj)));
        }
        return new ProbabilisticNode(children, new Random(seed), seed);
    }

    private static ConditionDecorator ParseCondition(JsonObject obj)
    {
        // The check is checked before the child is parsed, so a Condition missing both properties
        // reports the check first.
        if (obj["check"] is not JsonObject check) throw new FormatException("Condition requires a 'check' object");
        var child = ParseSingleChild(obj, "Condition");
        var predicate = CompileCheck(check);
        // The raw check text is kept with the compiled delegate so the serializer can write the
        // check back exactly.
        return new ConditionDecorator(child, predicate, check.ToJsonString());
    }

    private static Func<IBehaviorTreeContext, bool> CompileCheck(JsonObject check)
    {
        // A check without a string "var" property compiles to a predicate that is always true.
        var varPath = GetString(check, "var");
        if (varPath is null) return _ => true; // a `{}` / no-var check passes vacuously

        // equals — case-insensitive string comparison
        if (check["equals"] is { } equals)
        {
            // The expected value is compared as text, so {"equals":"Open"} matches a world value
            // of "open". A variable that is unset reads as null and never matches.
            var expected = equals.ToString();
            return ctx => string.Equals(ctx.WorldState.Read(varPath)?.ToString(), expected, StringComparison.OrdinalIgnoreCase);
        }

        // lt / lte / gt / gte — numeric comparison of the variable value against the bound
        if (TryGetComparand(check, "lt", out var lt))
            return ctx => Compare(ctx, varPath) is { } v && v < lt;
        // Only the first operator found is used, in the order equals, lt, lte, gt, gte. For
        // example, {"var":"x","gt":1,"lt":5} compiles to x < 5 only.
        if (TryGetComparand(check, "lte", out var lte))
            return ctx => Compare(ctx, varPath) is { } v && v <= lte;
        if (TryGetComparand(check, "gt", out var gt))
            return ctx => Compare(ctx, varPath) is { } v && v > gt;
        if (TryGetComparand(check, "gte", out var gte))
            return ctx => Compare(ctx, varPath) is { } v && v >= gte;

        return _ => true; // an unrecognised op → vacuous pass
    }

    /// <summary>Reads the variable at <paramref name="path"/> as a numeric value, or null if unset/non-numeric.</summary>
    private static decimal? Compare(IBehaviorTreeContext ctx, string path)
    {
        // Numeric CLR values are widened to decimal, and anything else is parsed from its text. A
        // stored "12" passes a check with gt 10, while null or "abc" gives null, which makes every
        // comparison false.
        var raw = ctx.WorldState.Read(path);
        return raw switch
        {
            decimal d => d,
            int i => i,
            long l => l,
            double db => (decimal)db,
            float f => (decimal)f,
            _ => decimal.TryParse(raw?.ToString(), out var p) ? p : null,
        };
    }

    /// <summary>Reads a <c>lt/lte/gt/gte</c> bound as a decimal.</summary>
    private static bool TryGetComparand(JsonObject check, string op, out decimal value)
    {
        // The bound is set to 0 first because an out parameter must be assigned on every path,
        // including the false return.
        value = 0;
        var node = check[op];
        // A JSON null bound also returns null from the indexer here, so it is treated as an absent
        // operator.
        if (node is null) return false;

        // A bound that is not numeric makes GetValue throw during parsing, not later during
        // evaluation.
        value = node.GetValue<decimal>();
        return true;
    }

    private static IEnumerable<EffectMutation> ParseMutations(JsonObject obj)
    {
        // This is a lazy iterator: none of these checks runs, and no FormatException is thrown,
        // until the sequence is enumerated. A missing array gives no mutations.
        if (obj["mutations"] is not JsonArray arr) yield break;
        foreach (var item in arr)
        {
            // Array items that are not objects are skipped silently, while an object with no set,
            // add or subtract target throws.
            if (item is not JsonObject m) continue;
            // Targets are checked in the order set, add, subtract. An add or subtract without a
            // value changes the variable by 0.
            if (m["set"] is { } set) yield return new SetMutation(set.GetValue<string>(), ExtractValue(m["value"]));
            else if (m["add"] is { } add) yield return new AddMutation(add.GetValue<string>(), m["value"]?.GetValue<decimal>() ?? 0m);
            else if (m["subtract"] is { } sub) yield return new SubtractMutation(sub.GetValue<string>(), m["value"]?.GetValue<decimal>() ?? 0m);
            else throw new FormatException("Effect mutation must have a 'set', 'add', or 'subtract' target");
        }
    }

    /// <summary>Extracts a scalar CLR value from a JSON node.</summary>
    private static object? ExtractValue(JsonNode? node) => node switch
    {
        JsonValue val when val.TryGetValue<bool>(out var b) => b,
        JsonValue val when val.TryGetValue<decimal>(out var d) => d,      // JSON numbers → decimal
        JsonValue val when val.TryGetValue<string>(out var s) => s,
        _ => node?.DeepClone(),  // fall back to clone for complex values (objects / arrays)
    };

    /// <summary>
    /// Each helper returns null both when the property is absent and when its value has the wrong
    /// JSON type.
    /// </summary>
    private static string? GetString(JsonObject obj, string name) =>
        obj[name] is JsonValue val && val.TryGetValue<string>(out var s) ? s : null;

    private static int? GetInt(JsonObject obj, string name) =>
        obj[name] is JsonValue val && val.TryGetValue<int>(out var n) ? n : null;

    private static double? GetDouble(JsonObject obj, string name) =>
        obj[name] is JsonValue val && val.TryGetValue<double>(out var d) ? d : null;
}
