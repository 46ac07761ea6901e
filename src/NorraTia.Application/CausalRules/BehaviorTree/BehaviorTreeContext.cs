using System.Text.Json.Nodes;

namespace NorraTia.Application.CausalRules.BehaviorTree;
/// <summary>
/// Per-invocation working environment for a behavior-tree rule firing. One context per
/// firing — never shared across ticks. Carries the world state, the sim clock and the
/// event publisher the node leaves reach through. The trace list is accessible to
/// logging/telemetry bridges via <see cref="RecordTick"/> and <see cref="ExportTraceJson"/>.
/// </summary>
public sealed class BehaviorTreeContext : IBehaviorTreeContext
{
    private readonly Func<DateTime> _simTimeProvider;
    private readonly JsonArray _trace = new();

    public BehaviorTreeContext(
        IWorldState worldState,
        Func<DateTime> simTimeProvider,
        IBehaviorTreeEventPublisher eventPublisher)
    {
        WorldState = worldState ?? throw new ArgumentNullException(nameof(worldState));
        _simTimeProvider = simTimeProvider ?? throw new ArgumentNullException(nameof(simTimeProvider));
        EventPublisher = eventPublisher ?? throw new ArgumentNullException(nameof(eventPublisher));
    }

    public IWorldState WorldState { get; }

    /// <summary>
    /// Read on each access, so every tick records the sim time current at that moment, not the time
    /// at construction.
    /// </summary>
    public DateTime SimTimeUtc => _simTimeProvider();

    public IBehaviorTreeEventPublisher EventPublisher { get; }

    public void RecordTick(string kind, BehaviorTreeTickResult result, string? note = null)
    {
        // A tick entry always has kind, result and an ISO-8601 round-trip time; note is added only
        // when given.
        var obj = new JsonObject
        {
            ["kind"] = kind,
            ["result"] = result.ToString(),
            ["simTimeUtc"] = SimTimeUtc.ToString("O"),
        };
        if (note is not null)
        {
            obj["note"] = note;
        }
        // JsonArray is not thread-safe, so ticks must be recorded from one flow at a time, in line
        // with one context per firing.
        _trace.Add(obj);
    }

    /// <summary>Serialize the trace to JSON; called by telemetry bridges after evaluation.</summary>
    public string ExportTraceJson()
        => _trace.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = false });
}
