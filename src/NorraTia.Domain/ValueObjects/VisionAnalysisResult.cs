/*
 * Holds the output of an image analysis as init-only records. The result's collections default to
 * empty, so readers need no null checks. The metadata carries the model name, timing, image count,
 * token counts and estimated cost.
 */
namespace NorraTia.Domain.ValueObjects;

public record VisionAnalysisResult
{
    public List<string> ExtractedText { get; init; } = new();

    public Dictionary<string, decimal> DetectedObjects { get; init; } = new();

    public Dictionary<string, object> ExtractedData { get; init; } = new();

    public string? Description { get; init; }

    public string? ConditionAssessment { get; init; }

    public List<string> DetectedIssues { get; init; } = new();

    public AnalysisMetadata Metadata { get; init; } = new();
}

public record AnalysisMetadata
{
    /// <summary>
    /// Used unless the creator sets another model name.
    /// </summary>
    public string ModelVersion { get; init; } = "gpt-4o";

    public int ProcessingTimeMs { get; init; }

    public int ImageCount { get; init; }

    /// <summary>
    /// Defaults to the UTC time when the record is constructed, not when the analysis finished.
    /// </summary>
    public DateTime AnalyzedAt { get; init; } = DateTime.UtcNow;

    public int? InputTokens { get; init; }

    public int? OutputTokens { get; init; }

    public int? TotalTokens { get; init; }

    public decimal? EstimatedCostUsd { get; init; }
}
