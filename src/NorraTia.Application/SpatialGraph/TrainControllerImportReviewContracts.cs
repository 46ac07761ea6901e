/*
 * Records that carry an import review session, its per-item decisions with their status counts,
 * and an apply preview. The session's helper methods return modified copies through record `with`
 * expressions rather than changing the instance. Summary is not kept in step with Decisions on its
 * own; callers must call WithSummary after changing the decision list so the counts match.
 */
namespace NorraTia.Application.SpatialGraph;

public sealed record TrainControllerImportPreviewRequest
{
    public string? ArtifactDirectory { get; init; }
}

public sealed record TrainControllerImportReviewSessionDto
{
    public string SchemaVersion { get; init; } = "0.1";

    public string? ArtifactDirectory { get; init; }

    public DateTimeOffset CreatedAtUtc { get; init; }

    public DateTimeOffset UpdatedAtUtc { get; init; }

    /// <summary>
    /// A `with` copy is shallow, so the copies made by the With methods share this same list
    /// instance with the original.
    /// </summary>
    public List<TrainControllerImportReviewDecisionDto> Decisions { get; init; } = [];

    public TrainControllerImportReviewDecisionSummaryDto Summary { get; init; } = new();

    public TrainControllerImportReviewSessionDto WithArtifactDirectory(string? artifactDirectory)
    {
        return this with { ArtifactDirectory = artifactDirectory };
    }

    /// <summary>
    /// CreatedAtUtc is set only while it still holds the default value, so the first call stamps
    /// both times and later calls move only UpdatedAtUtc.
    /// </summary>
    public TrainControllerImportReviewSessionDto WithTimestamps(DateTimeOffset updatedAtUtc)
    {
        return this with
        {
            CreatedAtUtc = CreatedAtUtc == default ? updatedAtUtc : CreatedAtUtc,
            UpdatedAtUtc = updatedAtUtc
        };
    }

    public TrainControllerImportReviewSessionDto WithSummary()
    {
        return this with { Summary = TrainControllerImportReviewDecisionSummaryDto.FromDecisions(Decisions) };
    }
}

public sealed record TrainControllerImportReviewDecisionDto
{
    public required string Key { get; init; }

    public required string Kind { get; init; }

    public required string Decision { get; init; }

    public string? BoardName { get; init; }

    public string? ItemId { get; init; }

    public string? Notes { get; init; }

    public DateTimeOffset UpdatedAtUtc { get; init; }
}

public sealed record TrainControllerImportReviewDecisionSummaryDto
{
    public int Total { get; init; }

    public int Accepted { get; init; }

    public int Pending { get; init; }

    public int Rejected { get; init; }

    /// <summary>
    /// Matching ignores case, and "review" also counts as pending. Any other value adds only to
    /// Total: for accepted, Review and skip, the result is Total 3, Accepted 1, Pending 1 and
    /// Rejected 0.
    /// </summary>
    public static TrainControllerImportReviewDecisionSummaryDto FromDecisions(
        IReadOnlyCollection<TrainControllerImportReviewDecisionDto> decisions)
    {
        return new TrainControllerImportReviewDecisionSummaryDto
        {
            Total = decisions.Count,
            Accepted = decisions.Count(decision => IsDecision(decision, "accepted")),
            Pending = decisions.Count(decision => IsDecision(decision, "pending") || IsDecision(decision, "review")),
            Rejected = decisions.Count(decision => IsDecision(decision, "rejected"))
        };
    }

    /// <summary>
    /// Counts the dictionary's values by the same rules as FromDecisions, and its keys add only to
    /// Total.
    /// </summary>
    public static TrainControllerImportReviewDecisionSummaryDto FromDecisionMap(
        IReadOnlyDictionary<string, string> decisions)
    {
        return new TrainControllerImportReviewDecisionSummaryDto
        {
            Total = decisions.Count,
            Accepted = decisions.Values.Count(decision => IsDecision(decision, "accepted")),
            Pending = decisions.Values.Count(decision => IsDecision(decision, "pending") || IsDecision(decision, "review")),
            Rejected = decisions.Values.Count(decision => IsDecision(decision, "rejected"))
        };
    }

    private static bool IsDecision(TrainControllerImportReviewDecisionDto decision, string value)
    {
        return string.Equals(decision.Decision, value, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A null decision matches none of the non-null status values, so it counts only toward Total.
    /// </summary>
    private static bool IsDecision(string? decision, string value)
    {
        return string.Equals(decision, value, StringComparison.OrdinalIgnoreCase);
    }
}

public sealed record TrainControllerImportApplyPreviewDto
{
    public string SchemaVersion { get; init; } = "0.1";

    public required string ArtifactDirectory { get; init; }

    public DateTimeOffset GeneratedAtUtc { get; init; }

    public TrainControllerImportApplyTargetPanelDto? TargetPanel { get; init; }

    /// <summary>
    /// Carries review decision counts, kept apart from Summary, which has its own apply preview
    /// summary type.
    /// </summary>
    public TrainControllerImportReviewDecisionSummaryDto ReviewSummary { get; init; } = new();

    public TrainControllerImportApplyPreviewSummaryDto Summary { get; init; } = new();

    public List<TrainControllerImportApplyPreviewBoardDto> Boards { get; init; } = [];
}
