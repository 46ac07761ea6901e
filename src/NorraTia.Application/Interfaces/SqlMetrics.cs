namespace NorraTia.Application.Interfaces;

/// <summary>
/// Performance metrics for SQL Server/Azure SQL Database.
/// </summary>
public record SqlMetrics
{
    /// <summary>Database Throughput Unit percentage.</summary>
    public double DtuPercentage { get; init; }

    /// <summary>CPU percentage.</summary>
    public double CpuPercentage { get; init; }

    /// <summary>Storage used as a percentage of provisioned storage.</summary>
    public double StoragePercentage { get; init; }

    /// <summary>Actual storage consumed in bytes.</summary>
    public long StorageUsedBytes { get; init; }

    /// <summary>Number of active connections.</summary>
    public int ActiveConnections { get; init; }

    /// <summary>Average response time in milliseconds.</summary>
    public double AvgResponseTimeMs { get; init; }

    /// <summary>Timestamp when this snapshot was captured.</summary>
    public DateTime QueriedAt { get; init; }

    /// <summary>False when the metrics could not be read; check <see cref="ErrorMessage"/>.</summary>
    public bool IsAvailable { get; init; }

    /// <summary>Reason the metrics are unavailable.</summary>
    public string? ErrorMessage { get; init; }
}
