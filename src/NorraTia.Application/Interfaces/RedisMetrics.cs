namespace NorraTia.Application.Interfaces;

/// <summary>
/// Performance metrics for Redis cache.
/// </summary>
public record RedisMetrics
{
    /// <summary>Used memory as percentage of cache memory.</summary>
    public double MemoryUsagePercentage { get; init; }

    /// <summary>Raw bytes consumed by cached data.</summary>
    public long UsedMemoryBytes { get; init; }

    /// <summary>Number of connected Redis clients.</summary>
    public int ConnectedClients { get; init; }

    /// <summary>Cache hit rate as a percentage. Higher is better.</summary>
    public double CacheHitPercentage { get; init; }

    /// <summary>Total operations during the measured window.</summary>
    public long TotalOperations { get; init; }

    /// <summary>Average command latency in milliseconds.</summary>
    public double AvgLatencyMs { get; init; }

    /// <summary>Timestamp when this snapshot was captured.</summary>
    public DateTime QueriedAt { get; init; }

    /// <summary>False when the metrics could not be read; check <see cref="ErrorMessage"/> for the reason.</summary>
    public bool IsAvailable { get; init; }

    /// <summary>Reason the metrics are unavailable.</summary>
    public string? ErrorMessage { get; init; }
}
