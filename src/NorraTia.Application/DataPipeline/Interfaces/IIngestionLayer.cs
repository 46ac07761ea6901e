/*
 * Plain data holders for ingesting from a source: a context saying what to fetch, the raw batch
 * returned, and a health report. They carry no logic, and their only defaults come from property
 * initializers.
 */
namespace NorraTia.Application.DataPipeline.Interfaces;

/// <summary>
/// Raw data batch returned from ingestion layer
/// </summary>
public class RawDataBatch
{
    public string SourceName { get; set; } = string.Empty;
    /// <summary>
    /// Json, Xml, Csv and Binary are independent nullable slots, and nothing here checks how many
    /// are set, so a batch may hold none or several.
    /// </summary>
    public string? Json { get; set; }
    public string? Xml { get; set; }
    public string? Csv { get; set; }
    public byte[]? Binary { get; set; }
    public int RecordCount { get; set; }
    /// <summary>
    /// Defaults to the UTC time when the object is constructed, unless it is assigned.
    /// </summary>
    public DateTime FetchedAt { get; set; } = DateTime.UtcNow;
    public Dictionary<string, string>? Metadata { get; set; }
}

/// <summary>
/// Context for ingestion operations
/// </summary>
public class IngestionContext
{
    public string? Query { get; set; }
    public string? ManufacturerName { get; set; }
    public string? Scale { get; set; }
    public int PageNumber { get; set; }
    public int PageSize { get; set; } = 100;
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public Dictionary<string, string>? Credentials { get; set; }
    public Dictionary<string, object>? ExtendedFilters { get; set; }
}

/// <summary>
/// Health status for ingestion layer
/// </summary>
public class IngestionHealthStatus
{
    public string SourceName { get; set; } = string.Empty;
    public bool IsHealthy { get; set; }
    public string? ErrorMessage { get; set; }
    public long ResponseTimeMs { get; set; }
    public DateTime? LastSuccessfulFetch { get; set; }
    public DateTime CheckedAt { get; set; } = DateTime.UtcNow;
}
