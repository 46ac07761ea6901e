namespace NorraTia.RailCommand.Contracts;

/// <summary>
/// Requesting identity for planning and logging. This is not an authorization bypass token.
/// Role/AuthorityScope record the callers stated responsibility; execution-side
/// authorization still validates the actual command/session authority at the boundary.
/// </summary>
public sealed record AutoTrainRequester
{
    /// <summary>Stable requester/session-owner identity; not a display string.</summary>
    public required string RequesterId { get; init; }

    /// <summary>
    /// Operator role or surface role as supplied by the adapter. "TimeKeeper" is
    /// an optional schedule participant; "TrainPilot" is an optional direct-move user.
    /// </summary>
    public string Role { get; init; } = string.Empty;

    /// <summary>Scope such as "manual", "session", "emergency", or "schedule".</summary>
    public string AuthorityScope { get; init; } = string.Empty;

    /// <summary>Safe UI/API surface that created the request.</summary>
    public required AutoTrainSourceSurface SourceSurface { get; init; }
}
