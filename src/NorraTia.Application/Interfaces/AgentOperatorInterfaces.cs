/*
 * Defines immutable result and request records for train-register, tower-decision and handoff
 * operations. Results pair a Success flag with an optional ErrorMessage. Static factories build
 * the common failure and no-action shapes, and every init-only property those factories do not set
 * keeps its default.
 */
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Interfaces;

// === AI Agent Service ===

public record TrainRegisterResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public string RegisterEntryId { get; init; } = string.Empty;
    public string MovementSymbol { get; init; } = string.Empty;
    public DateTime RecordedAt { get; init; }
    public int CreditsCharged { get; init; }

    /// <summary>
    /// Only Success and ErrorMessage are set, so RegisterEntryId and MovementSymbol stay empty,
    /// RecordedAt stays DateTime.MinValue and CreditsCharged stays zero; check Success before
    /// reading them.
    /// </summary>
    public static TrainRegisterResult Error(string message)
    {
        return new TrainRegisterResult
        {
            Success = false,
            ErrorMessage = message
        };
    }
}

// === Tower Service ===

public record TowerDecisionResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public string Summary { get; init; } = string.Empty;
    public List<TowerAction> Actions { get; init; } = [];
    public int CreditsCharged { get; init; }
    public string ModelUsed { get; init; } = string.Empty;
    public int ResponseTimeMs { get; init; }

    public static TowerDecisionResult Error(string message)
    {
        return new TowerDecisionResult
        {
            Success = false,
            ErrorMessage = message
        };
    }

    /// <summary>
    /// Reports success with an empty Actions list and zero credits, which sets an intentional no-op
    /// apart from a failure built by Error.
    /// </summary>
    public static TowerDecisionResult NoAction(string summary)
    {
        return new TowerDecisionResult
        {
            Success = true,
            Summary = summary
        };
    }
}

public record TowerAction
{
    public string ActionType { get; init; } = string.Empty;
    public int Priority { get; init; }
    public string Description { get; init; } = string.Empty;
    public string? TargetMovement { get; init; }
    public string? TargetRoute { get; init; }
}

public record TowerTool
{
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to true, so a tool created without setting this counts as available.
    /// </summary>
    public bool AvailableInEra { get; init; } = true;
}

// Derived track-condition quality update.

public sealed record TrackConditionDerivationResult(
    int SegmentsConsidered,
    int SegmentsUpdated);

// Handoff request.

public record HandoffTakeoverRequest
{
    public Guid OpsSessionId { get; init; }
    public Guid AssignmentId { get; init; }
    public Guid PlayerId { get; init; }
    public Guid PlayerOrganizationId { get; init; }
    /// <summary>
    /// Unlike the result records' strings, these four JSON and location strings have no default and
    /// stay null unless set in the initializer.
    /// </summary>
    public string CurrentConsistJson { get; init; }
    public string PendingOrdersJson { get; init; }
    public string CurrentIssuesJson { get; init; }
    public string Location { get; init; }
}
