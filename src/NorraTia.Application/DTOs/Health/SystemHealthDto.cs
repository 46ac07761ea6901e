namespace NorraTia.Application.DTOs.Health;

/// <summary>
/// The combined outcome of the database, storage, API and schema health checks.
/// </summary>
public class SystemHealthDto
{
    public bool IsHealthy { get; set; }
    public string Status { get; set; } = string.Empty;
    public HealthCheckResult? DatabaseHealth { get; set; }
    public HealthCheckResult? StorageHealth { get; set; }
    public HealthCheckResult? ApiHealth { get; set; }
    public HealthCheckResult? SchemaHealth { get; set; }
    public DateTime CheckedAt { get; set; }
    public int TotalChecks { get; set; }
    public int HealthyChecks { get; set; }
    public int UnhealthyChecks { get; set; }
}
