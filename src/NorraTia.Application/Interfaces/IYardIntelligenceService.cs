/*
 * Result records for yard track assignment and yard decisions; each has a Success flag, an
 * optional ErrorMessage and a credit charge, and the static factories build results whose other
 * fields keep their defaults.
 */
namespace NorraTia.Application.Interfaces;

public record TrackAssignmentResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public string AssignedTrackId { get; init; } = string.Empty;
    public string AssignedTrackName { get; init; } = string.Empty;
    public string Reasoning { get; init; } = string.Empty;
    public int CreditsCharged { get; init; }

    /// <summary>
    /// Track id, name and reasoning stay empty strings and CreditsCharged stays zero, so read
    /// Success before them.
    /// </summary>
    public static TrackAssignmentResult Error(string message) =>
        new() { Success = false, ErrorMessage = message };
}

public record YardDecisionResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public string Summary { get; init; } = string.Empty;
    public List<YardAction> Actions { get; init; } = [];
    public int CreditsCharged { get; init; }
    public string ModelUsed { get; init; } = string.Empty;
    public int ResponseTimeMs { get; init; }

    public static YardDecisionResult Error(string message) =>
        new() { Success = false, ErrorMessage = message };

    /// <summary>
    /// Success is true with an empty, non-null Actions list, which tells "nothing to do" apart from
    /// Error.
    /// </summary>
    public static YardDecisionResult NoAction(string summary) =>
        new() { Success = true, Summary = summary };
}

public record YardAction
{
    public string ActionType { get; init; } = string.Empty;
    public int Priority { get; init; }
    public string Description { get; init; } = string.Empty;
    public string? TargetTrack { get; init; }
    public string? TargetTrain { get; init; }
}
