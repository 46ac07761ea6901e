namespace NorraTia.Application.DTOs.Health;

/// <summary>
/// Outcome of one health check (database, storage, API or schema) and how long it took.
/// </summary>
public class HealthCheckResult
{
    public bool IsHealthy { get; set; }
    public string Status { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public DateTime CheckedAt { get; set; }
    public long ResponseTimeMs { get; set; }
    public Dictionary<string, string> Metadata { get; set; } = new();
}
