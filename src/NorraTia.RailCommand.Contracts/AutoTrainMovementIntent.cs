namespace NorraTia.RailCommand.Contracts;


/// <summary>
/// Canonical identity for one planned AutoTrain movement. It names the train, the observed
/// origin block and orientation, the operator's destination and orientation request, and
/// the exact correlation/idempotency identity. The active layout instance determines the
/// target block's local coordinate frame; orientation is carried explicitly rather than
/// inferred from topology graph structure.
/// </summary>
public sealed record AutoTrainMovementIntent
{
    /// <summary>Active layout/session identity used to resolve target orientation mapping.</summary>
    public required string LayoutId { get; init; }

    /// <summary>Stable work-session correlation when the caller has one.</summary>
    public string SessionId { get; init; } = string.Empty;

    /// <summary>Real or virtual AutoTrain train being moved.</summary>
    public required string TrainId { get; init; }

    /// <summary>Optional consist/formation identity. Tender behavior is decided elsewhere.</summary>
    public string ConsistId { get; init; } = string.Empty;

    /// <summary>Locator/Block that matched or owns the observed train presence.</summary>
    public required string OriginBlockId { get; init; }

    /// <summary>Observed forward/reverse presence at the origin block.</summary>
    public AutoTrainBlockOrientation ObservedOriginOrientation { get; init; } =
        AutoTrainBlockOrientation.Unspecified;

    /// <summary>Operator-selected locator/Block destination.</summary>
    public required string TargetBlockId { get; init; }

    /// <summary>
    /// Desired final stop direction. Unknown asks planning to recommend or resolve a
    /// direction; it is never silently converted into forward in execution code.
    /// </summary>
    public AutoTrainBlockOrientation ChosenFinalOrientation { get; init; } =
        AutoTrainBlockOrientation.Unspecified;

    /// <summary>Operator's requested direct/gated/simulation mode before readiness resolution.</summary>
    public AutoTrainExecutionMode RequestedExecutionMode { get; init; } =
        AutoTrainExecutionMode.Automatic;

    /// <summary>Who issued the request and which surface created it.</summary>
    public required AutoTrainRequester Requester { get; init; }

    /// <summary>
    /// Wall-clock schedule annotations. They may explain why a session/operator started a
    /// move, but must not bypass readiness, reservation, or execution safeties. A fresh
    /// normal intent omits this object.
    /// </summary>
    public AutoTrainScheduleContext? ScheduleContext { get; init; }

    /// <summary>Stable id preserved through readiness, reservation, execution, and CSV.</summary>
    public required string CorrelationId { get; init; }

    /// <summary>
    /// Duplicate-submission key. Empty means the request is fresh and must be planned;
    /// a caller cannot invent a success marker with this field.
    /// </summary>
    public string IdempotencyKey { get; init; } = string.Empty;

    /// <summary>Independent additive-contract version, not the movement feature state machine.</summary>
    public int ContractSchemaVersion { get; init; } = 1;
}
