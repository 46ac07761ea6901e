/*
 * Plain result and health records for sinks that receive written data; neither type has logic of
 * its own.
 */
namespace NorraTia.Application.DataPipeline.Interfaces;

/// <summary>
/// Result from a sink write operation
/// </summary>
public class SinkResult
{
    public string SinkName { get; set; } = string.Empty;
    public bool IsSuccess { get; set; }
    public int RecordsWritten { get; set; }
    public int RecordsFailed { get; set; }
    public int RecordsSkipped { get; set; }
    public double WriteTimeMs { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Starts as an empty list, so per-record messages can be added without a null check.
    /// </summary>
    public List<string> RecordErrors { get; set; } = new();
}

/// <summary>
/// Health status for a sink
/// </summary>
public class SinkHealthStatus
{
    public string SinkName { get; set; } = string.Empty;
    public bool IsHealthy { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime? LastSuccessfulWrite { get; set; }
    public double ResponseTimeMs { get; set; }
    /// <summary>
    /// Has no initializer, so it stays DateTime.MinValue until assigned.
    /// </summary>
    public DateTime CheckedAt { get; set; }
}
