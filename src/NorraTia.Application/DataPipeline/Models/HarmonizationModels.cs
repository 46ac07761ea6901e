/*
 * Plain records summarizing a harmonization run and the validation of one normalized record; all
 * counters start at zero and flags at false until set.
 */
namespace NorraTia.Application.DataPipeline.Models;

/// <summary>
/// Result of harmonization operation
/// </summary>
public class HarmonizationResult
{
    public int RecordsFetched { get; set; }
    public int RecordsNormalized { get; set; }
    public int RecordsDeduplicated { get; set; }
    public int RecordsValid { get; set; }
    public int RecordsPersisted { get; set; }
    public int RecordsFailed { get; set; }
    public long ProcessingTimeMs { get; set; }
    public double AverageConfidenceScore { get; set; }
    public double AverageCompletenessScore { get; set; }
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
    public List<string> RecordErrors { get; set; }
    public string? RoutingSummary { get; set; }
    public string SourceName { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the UTC time at construction, not the end of processing, unless assigned.
    /// </summary>
    public DateTime ProcessedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Validation result for a normalized data record
/// </summary>
public class ValidationResult
{
    public bool IsValid { get; set; }
    /// <summary>
    /// Errors and Warnings start as empty lists, so validators can append directly.
    /// </summary>
    public List<string> Errors { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    public int CompletenessScore { get; set; }
}
