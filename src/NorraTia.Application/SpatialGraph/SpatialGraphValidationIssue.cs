/*
 * Records for one validation finding and its proposed repairs. SubjectId links an issue to a drawn
 * item by id, and both lists start empty so callers can add entries without null checks.
 */
namespace NorraTia.Application.SpatialGraph;

public sealed record SpatialGraphValidationIssue
{
    public required string Code { get; init; }
    public SpatialGraphValidationSeverity Severity { get; init; }
    public required string Message { get; init; }
    public string? SubjectId { get; init; }
    public List<string> EvidenceIds { get; init; } = [];
    public List<SpatialGraphRepairSuggestion> SuggestedActions { get; init; } = [];
}

public sealed record SpatialGraphRepairSuggestion
{
    public required string Kind { get; init; }
    public required string Summary { get; init; }
    public double Confidence { get; init; }
}
