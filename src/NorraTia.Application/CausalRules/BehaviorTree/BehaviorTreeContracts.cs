namespace NorraTia.Application.CausalRules.BehaviorTree;

/// <summary>
/// Outcome of a single behavior-tree tick.
/// </summary>
public enum BehaviorTreeTickResult : byte
{
    /// <summary>
    /// Stored as a byte; Success is 0, so a default-initialised result reads as Success.
    /// </summary>
    Success = 0,
    Failure = 1,
    Running = 2
}

/// <summary>
/// A node in a behavior tree.
/// </summary>
public interface IBehaviorTreeNode
{
    /// <summary>
    /// Kind is the label written into trace records by RecordTick.
    /// </summary>
    string Kind { get; }

    /// <summary>
    /// A node returning Running keeps its internal progress and expects to be ticked again;
    /// composites resume from where they stopped.
    /// </summary>
    Task<BehaviorTreeTickResult> TickAsync(IBehaviorTreeContext ctx, CancellationToken ct = default);

    /// <summary>
    /// Clears per-run progress so the next tick starts from the beginning; composites call it after
    /// completing and also reset their children.
    /// </summary>
    void Reset();
}

/// <summary>
/// Per-run context handed to every node tick.
/// </summary>
public interface IBehaviorTreeContext
{
    IWorldState WorldState { get; }

    DateTime SimTimeUtc { get; }

    IBehaviorTreeEventPublisher EventPublisher { get; }

    /// <summary>
    /// Every composite calls this after each child tick, so the trace holds one entry per child
    /// tick.
    /// </summary>
    void RecordTick(string kind, BehaviorTreeTickResult result, string? note = null);

    string ExportTraceJson();
}

/// <summary>
/// Publishes events raised by behavior-tree nodes.
/// </summary>
public interface IBehaviorTreeEventPublisher
{
    Task PublishAsync(string eventType, object payload, CancellationToken ct = default);
}

/// <summary>
/// Path-addressed read/write access to the simulated world.
/// </summary>
public interface IWorldState
{
    /// <summary>
    /// Returns null when nothing is stored at a path, so callers must handle a missing value.
    /// </summary>
    object? Read(string path);

    void Write(string path, object value);
}
