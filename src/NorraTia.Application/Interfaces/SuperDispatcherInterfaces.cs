namespace NorraTia.Application.Interfaces;

/// <summary>
/// A speed/track restriction currently in effect on a route.
/// </summary>
public record TrackRestriction
{
    public string Id { get; init; } = string.Empty;

    /// <summary>
    /// The milepost bounds are free text, so this type does no numeric ordering or range checks on
    /// them.
    /// </summary>
    public string FromMilepost { get; init; } = string.Empty;

    public string ToMilepost { get; init; } = string.Empty;

    /// <summary>
    /// This is a plain integer with no unit conversion, and nothing here stops it from being zero
    /// or negative.
    /// </summary>
    public int SpeedLimitMph { get; init; }

    public string Reason { get; init; } = string.Empty;

    public DateTime IssuedAt { get; init; }

    /// <summary>
    /// Null means the restriction carries no expiry time.
    /// </summary>
    public DateTime? ExpiresAt { get; init; }
}

/// <summary>One operational status report from the train's front-end crew.</summary>
public record OsReport
{
    public string TrainSymbol { get; init; } = string.Empty;

    public string Location { get; init; } = string.Empty;

    /// <summary>
    /// DateTime here carries no UTC guarantee, unlike the export timestamps, which document UTC.
    /// </summary>
    public DateTime Time { get; init; }

    public string Direction { get; init; } = string.Empty;
}

/// <summary>
/// One catalog entry: what a dispatcher AI can actually DO. AvailableInEra
/// marks whether the capability exists in the current era (defaults to true).
/// </summary>
public record DispatcherTool
{
    public string Name { get; init; } = string.Empty;

    public string Description { get; init; } = string.Empty;

    /// <summary>
    /// The default is true, so a tool built without setting this flag is treated as available.
    /// </summary>
    public bool AvailableInEra { get; init; } = true;
}

/// <summary>Outcome of running the dispatcher on one decision request.</summary>
public record DispatcherDecisionResult
{
    public bool Success { get; init; }

    /// <summary>Set only when Success == false.</summary>
    public string? ErrorMessage { get; init; }

    /// <summary>Short summary shown to the dispatcher.</summary>
    public string Summary { get; init; } = string.Empty;

    /// <summary>Every action the AI decided to take.</summary>
    public List<DispatcherAction> Actions { get; init; } = new();

    /// <summary>Credits actually consumed.</summary>
    public int CreditsCharged { get; init; }

    /// <summary>Which model handled this.</summary>
    public string ModelUsed { get; init; } = string.Empty;

    /// <summary>Time taken to produce the decision, in milliseconds.</summary>
    public int ResponseTimeMs { get; init; }

    /// <summary>
    /// Summary stays empty and Actions stays an empty list, so consumers can iterate Actions
    /// without a null check even on failure.
    /// </summary>
    public static DispatcherDecisionResult Error(string message) =>
        new() { Success = false, ErrorMessage = message };

    /// <summary>
    /// Success is true even though no actions are produced, so an empty Actions list does not mean
    /// the request failed. CreditsCharged stays zero here.
    /// </summary>
    public static DispatcherDecisionResult NoAction(string summary) =>
        new() { Success = true, Summary = summary };
}

/// <summary>
/// One action within a DispatcherDecisionResult.
/// </summary>
public record DispatcherAction
{
    /// <summary>
    /// ActionType is a free-form string, so any value is accepted here without validation.
    /// </summary>
    public string ActionType { get; init; } = string.Empty;

    /// <summary>Rank of the action so callers/UI can order actions.</summary>
    public int Priority { get; init; }

    public string Description { get; init; } = string.Empty;

    /// <summary>
    /// Null when the action is not tied to a specific train or location.
    /// </summary>
    public string? TargetTrain { get; init; }

    public string? TargetLocation { get; init; }

    /// <summary>
    /// Null when the action does not issue a train order.
    /// </summary>
    public TrainOrderResult? Order { get; init; }
}
