/*
 * Init-only records that carry an empty-car analysis, its suggested rebalancing moves and industry
 * matches. They hold data only, with no logic.
 */
namespace NorraTia.Application.Interfaces;

public record EmptyCarAnalysis
{
    public int TotalEmptyCars { get; init; }
    public int WellDistributed { get; init; }
    public int NeedRebalancing { get; init; }
    /// <summary>
    /// The collections default to empty instances rather than null, so callers can add to them or
    /// iterate them without a null check.
    /// </summary>
    public List<RebalancingMove> SuggestedMoves { get; init; } = new();
    public Dictionary<string, int> EmptyCarsByType { get; init; } = new();
    public Dictionary<string, int> DemandByType { get; init; } = new();
}

public record RebalancingMove
{
    public Guid CarCardId { get; init; }
    public string ReportingMarks { get; init; } = string.Empty;
    public string FromLocation { get; init; } = string.Empty;
    public string ToLocation { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;
    public int Priority { get; init; }
}

public record IndustryMatch
{
    public Guid IndustryId { get; init; }
    public string IndustryName { get; init; } = string.Empty;
    public string IndustryType { get; init; } = string.Empty;
    public int TrackCapacity { get; init; }
    public int CurrentCarCount { get; init; }
    /// <summary>
    /// HasCapacity is a stored value that is not computed here from TrackCapacity and
    /// CurrentCarCount.
    /// </summary>
    public bool HasCapacity { get; init; }
    public List<string> AcceptedCarTypes { get; init; } = new();
}
