namespace NorraTia.RailCommand.Contracts;

/// <summary>
/// One same-origin/same-destination route choice, with green for available and red for a blocked choice.
/// </summary>
public sealed record AutoTrainRouteAlternative
{
    public required string RouteId { get; init; }

    /// <summary>
    /// Blocks are ordered from the train origin to the destination.
    /// </summary>
    public IReadOnlyList<string> BlockIds { get; init; } = [];

    public AutoTrainBlockOrientation Orientation { get; init; } = AutoTrainBlockOrientation.Forward;

    public bool IsAvailable { get; init; }

    /// <summary>
    /// Names the first blocking train, closure, or route type without substituting another route.
    /// </summary>
    public string BlockerSummary { get; init; } = string.Empty;

    /// <summary>
    /// Span is a plain integer set by the producer. This record does not derive it from BlockIds.
    /// </summary>
    public int Span { get; init; }

    /// <summary>
    /// The rank and the score are stored independently. Nothing here keeps them consistent with
    /// each other.
    /// </summary>
    public int PreferenceRank { get; init; }

    public double PreferenceScore { get; init; }

    public AutoTrainReservationPolicy ReservationPolicy { get; init; } = AutoTrainReservationPolicy.FullRoute;

    public IReadOnlyList<AutoTrainConflict> Conflicts { get; init; } = [];

    public AutoTrainRouteHighlight Highlight { get; init; } = new();

    /// <summary>
    /// Replaces record equality, which would compare the list references, with element-wise
    /// comparison of BlockIds, Conflicts and Highlight. Two alternatives built from separate but
    /// identical lists therefore compare equal.
    /// </summary>
    public bool Equals(AutoTrainRouteAlternative? other)
    {
        return other is not null
            && RouteId == other.RouteId
            && Orientation == other.Orientation
            && IsAvailable == other.IsAvailable
            && BlockerSummary == other.BlockerSummary
            && Span == other.Span
            && PreferenceRank == other.PreferenceRank
            && PreferenceScore.Equals(other.PreferenceScore)
            && ReservationPolicy == other.ReservationPolicy
            && BlockIds.SequenceEqual(other.BlockIds)
            && Conflicts.SequenceEqual(other.Conflicts)
            && Equals(Highlight, other.Highlight);
    }

    /// <summary>
    /// Hashes only a subset of the fields Equals compares, which is allowed because equal records
    /// still hash equally. Any field added here must also be compared in Equals, or equal records
    /// could hash differently.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(RouteId);
        hash.Add(Orientation);
        hash.Add(IsAvailable);
        hash.Add(Span);
        hash.Add(PreferenceRank);
        // Hashes block IDs in order, matching the order-sensitive SequenceEqual in Equals. The
        // same blocks in reverse order compare unequal and usually hash differently.
        foreach (var blockId in BlockIds)
        {
            hash.Add(blockId);
        }

        return hash.ToHashCode();
    }
}

/// <summary>
/// Map cells that should glow for a clear route or an explicit same-origin/same-destination red blocker.
/// </summary>
public sealed record AutoTrainRouteHighlight
{
    public IReadOnlyList<string> PathCellIds { get; init; } = [];

    public IReadOnlyList<string> TurnoutCellIds { get; init; } = [];

    public IReadOnlyList<string> SignalCellIds { get; init; } = [];

    /// <summary>
    /// Each highlight list is compared in order. The same cells in a different order make two
    /// highlights unequal.
    /// </summary>
    public bool Equals(AutoTrainRouteHighlight? other)
    {
        return other is not null
            && PathCellIds.SequenceEqual(other.PathCellIds)
            && TurnoutCellIds.SequenceEqual(other.TurnoutCellIds)
            && SignalCellIds.SequenceEqual(other.SignalCellIds);
    }

    /// <summary>
    /// Adds path, turnout and signal cells in sequence with no separator. Moving a cell from one
    /// list to the next can give the same hash, which is allowed because Equals still tells them
    /// apart.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var cellId in PathCellIds)
        {
            hash.Add(cellId);
        }

        foreach (var cellId in TurnoutCellIds)
        {
            hash.Add(cellId);
        }

        foreach (var cellId in SignalCellIds)
        {
            hash.Add(cellId);
        }

        return hash.ToHashCode();
    }
}

/// <summary>
/// Deterministic recommendation produced from configured rules, with a human-readable trace.
/// </summary>
public sealed record AutoTrainRulesRecommendation
{
    public required string RecommendedRouteId { get; init; }

    public string Summary { get; init; } = string.Empty;

    public IReadOnlyList<AutoTrainExplanationStep> ExplanationTrace { get; init; } = [];

    /// <summary>
    /// The trace is compared step by step through AutoTrainExplanationStep's record equality, so
    /// steps with the same content but a different order are unequal.
    /// </summary>
    public bool Equals(AutoTrainRulesRecommendation? other)
    {
        return other is not null
            && RecommendedRouteId == other.RecommendedRouteId
            && Summary == other.Summary
            && ExplanationTrace.SequenceEqual(other.ExplanationTrace);
    }

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(RecommendedRouteId);
        hash.Add(Summary);
        foreach (var step in ExplanationTrace)
        {
            // Each step contributes its record hash, which covers RuleId, Action and Message,
            // consistent with the element-wise Equals.
            hash.Add(step);
        }

        return hash.ToHashCode();
    }
}

public sealed record AutoTrainExplanationStep
{
    public required string RuleId { get; init; }

    public string Action { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;
}

public sealed record AutoTrainConflict
{
    public AutoTrainConflictSeverity Severity { get; init; } = AutoTrainConflictSeverity.Warning;

    public required string Code { get; init; }

    public string Message { get; init; } = string.Empty;

    public string ElementId { get; init; } = string.Empty;
}

/// <summary>
/// The reservation mode selected for a route. Reservation locking lives in later execution services.
/// </summary>
public sealed record AutoTrainReservationDecision
{
    /// <summary>
    /// The conceptual route-locking mode selected by the rules or requested explicitly.
    /// This value is intentionally descriptive; later execution services own the actual
    /// reservation and release behavior.
    /// </summary>
    public AutoTrainReservationPolicy Policy { get; init; } = AutoTrainReservationPolicy.FullRoute;

    /// <summary>
    /// Stable policy identifier that mirrors <see cref="Policy"/> for contract consumers that
    /// need a string identity in addition to the enum value.
    /// </summary>
    public string ReservationPolicyName { get; init; } = string.Empty;

    /// <summary>
    /// Human-readable explanation of why this reservation mode was selected.
    /// </summary>
    public string Rationale { get; init; } = string.Empty;
}

/// <summary>
/// Describes whether an execution mode can be used in the current environment.
/// </summary>
public sealed record AutoTrainExecutionModeOption
{
    /// <summary>
    /// Execution mode that is available or unavailable for consumers to display.
    /// This contract does not run demos or hardware itself.
    /// </summary>
    public AutoTrainExecutionMode Mode { get; init; }

    /// <summary>
    /// Whether the mode is ready for consumers to present as an available choice.
    /// </summary>
    public bool IsAvailable { get; init; }

    /// <summary>
    /// Whether consumers should treat this mode as their default or recommended choice.
    /// </summary>
    public bool IsDefault { get; init; }

    /// <summary>
    /// Consumer-facing hardware safety hint when the mode is not available.
    /// </summary>
    public string UnavailableReason { get; init; } = string.Empty;
}
