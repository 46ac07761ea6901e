/*
 * Writes a node tree back to the JSON form that BehaviorTreeJsonParser reads, turning each node
 * type into the property names the parser expects. ToJsonNode builds one object per node, always
 * starting with "kind", and then recurses into children. Children handles child lists and
 * Mutations handles effect lists. Node or mutation types it does not recognise, and Probabilistic
 * nodes without a seed, throw InvalidOperationException instead of producing output that would not
 * parse back.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using NorraTia.Application.CausalRules.BehaviorTree.Composite;
using NorraTia.Application.CausalRules.BehaviorTree.Decorator;
using NorraTia.Application.CausalRules.BehaviorTree.Leaf;

namespace NorraTia.Application.CausalRules.BehaviorTree.Parsing;

/// <summary>ADR-0190 — serializes a behavior-tree node graph back to its BehaviorTreeJson DSL text.</summary>
public static class BehaviorTreeJsonSerializer
{
    public static string Serialize(IBehaviorTreeNode node) => ToJsonNode(node).ToJsonString();

    private static JsonNode ToJsonNode(IBehaviorTreeNode node)
    {
        var obj = new JsonObject { ["kind"] = node.Kind };
        switch (node)
        {
            case ParallelNode p:
                // The enum name is written as is, which gives RequireAll or RequireAny, the two
                // spellings ParsePolicy accepts.
                obj["policy"] = p.AggregationPolicy.ToString();
                obj["children"] = Children(p.ChildrenView);
                break;
            case RepeatNode r:
                obj["count"] = r.Count;
                // The parser gives Repeat exactly one child, so only the first entry of the view
                // is written, under "child".
                obj["child"] = ToJsonNode(r.ChildrenView[0]);
                break;
            case ProbabilisticNode pr:
                obj["seed"] = pr.Seed ?? throw new InvalidOperationException("Cannot serialize a Probabilistic node without a seed (ADR-0192 determinism).");
                var entries = new JsonArray();
                for (var i = 0; i < pr.ChildrenView.Count; i++)
                    entries.Add(new JsonObject { ["weight"] = pr.Weights[i], ["child"] = ToJsonNode(pr.ChildrenView[i]) });
                obj["children"] = entries;
                break;
            // C# uses the first matching case, so the more specific composite cases above must
            // stay ahead of this general one to keep their extra fields.
            case CompositeNode c:   // Sequence / Selector — children only
                obj["children"] = Children(c.ChildrenView);
                break;
            case DelayDecorator d:
                obj["simMinutes"] = d.SimMinutes;
                obj["child"] = ToJsonNode(d.ChildView);
                break;
            case CooldownDecorator c:
                obj["simMinutes"] = c.SimMinutes;
                obj["child"] = ToJsonNode(c.ChildView);
                break;
            case ConditionDecorator cond:
                // The condition's DSL check is stored as raw JSON text — re-embed it verbatim.
                obj["check"] = JsonNode.Parse(cond.CheckJson);
                obj["child"] = ToJsonNode(cond.ChildView);
                break;
            case InverterDecorator inv:
                obj["child"] = ToJsonNode(inv.ChildView);
                break;
            case EffectNode e:
                obj["mutations"] = Mutations(e.Mutations);
                break;
            case TriggerNode t:
                obj["eventType"] = t.EventType;
                if (t.Payload is JsonNode payloadNode)
                    obj["payload"] = payloadNode.DeepClone();
                else if (t.Payload is not null)
                    obj["payload"] = JsonValue.Create(t.Payload);
                break;
            case WaitNode w:
                obj["simMinutes"] = w.SimMinutes;
                break;
            case AssertStateNode a:
                obj["stateName"] = a.StateName;
                obj["entityRef"] = a.EntityRef;
                break;
            default:
                throw new InvalidOperationException($"No serializer for node kind '{node.Kind}'");
        }
        return obj;
    }

    private static JsonArray Children(IReadOnlyList<IBehaviorTreeNode> children)
    {
        var arr = new JsonArray();
        foreach (var child in children) arr.Add(ToJsonNode(child));
        return arr;
    }

    private static JsonArray Mutations(IReadOnlyList<EffectMutation> mutations)
    {
        var arr = new JsonArray();
        foreach (var m in mutations)
        {
            var obj = new JsonObject();
            switch (m)
            {
                // A null set value is written as an explicit JSON null, which ExtractValue reads
                // back as null.
                case SetMutation s: obj["set"] = s.Path; obj["value"] = s.Value is null ? null : JsonValue.Create(s.Value); break;
                case AddMutation a: obj["add"] = a.Path; obj["value"] = a.Delta; break;
                case SubtractMutation s: obj["subtract"] = s.Path; obj["value"] = s.Delta; break;
                default: throw new InvalidOperationException($"No serializer for mutation {m.GetType().Name}");
            }
            arr.Add(obj);
        }
        return arr;
    }
}
