/*
 * Shapes for platform monitoring: a health snapshot combining user and organization counts,
 * database size, CPU and memory percentages and API metrics, plus activity-feed and alert entries
 * that carry their level and severity as free-form strings rather than enums.
 */
namespace NorraTia.Application.DTOs;

public class SystemHealthDto
{
    public int ActiveUsers { get; set; }
    public int TotalOrganizations { get; set; }
    public long DatabaseSizeBytes { get; set; }
    public double CpuUsagePercent { get; set; }
    public double MemoryUsagePercent { get; set; }
    public DateTime LastChecked { get; set; }

    // Additional Metrics
    public double UptimePercent { get; set; }
    public int ApiCallsToday { get; set; }
    public double ApiSuccessRate { get; set; }
    public int AverageResponseTime { get; set; }
    public double ErrorRate { get; set; }
    public int DatabaseResponseTime { get; set; }
    /// <summary>
    /// A snapshot built without setting Status reports "Healthy" by default.
    /// </summary>
    public string Status { get; set; } = "Healthy";
}

/// <summary>
/// A login or security event shown in the platform activity feed.
/// </summary>
public class SystemActivityDto
{
    public Guid Id { get; set; }
    public DateTime Timestamp { get; set; }
    public string ActivityType { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// UserId is a nullable string here, unlike the Guid ids elsewhere, so an entry may carry no
    /// user.
    /// </summary>
    public string? UserId { get; set; }
    public string? IpAddress { get; set; }
    public string Level { get; set; } = string.Empty;
}

/// <summary>
/// A platform health alert.
/// </summary>
public class SystemAlertDto
{
    public Guid Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string Severity { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
    public bool IsAcknowledged { get; set; }
}
