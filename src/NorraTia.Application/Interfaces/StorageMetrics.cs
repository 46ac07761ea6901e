namespace NorraTia.Application.Interfaces;

/// <summary>
/// Performance metrics for Azure Blob Storage.
/// </summary>
public record StorageMetrics
{
    /// <summary>Total bytes consumed.</summary>
    public long UsedCapacityBytes { get; init; }

    /// <summary>Total number of blobs.</summary>
    public long BlobCount { get; init; }

    /// <summary>Total number of storage containers.</summary>
    public long ContainerCount { get; init; }

    /// <summary>Average request latency in milliseconds.</summary>
    public double AvgLatencyMs { get; init; }

    /// <summary>Total storage transactions in the measured window.</summary>
    public long TransactionsTotal { get; init; }

    /// <summary>Percentage of transactions that succeeded.</summary>
    public double SuccessPercentage { get; init; }

    /// <summary>Timestamp when this snapshot was captured.</summary>
    public DateTime QueriedAt { get; init; }

    /// <summary>False when the metrics could not be read; check <see cref="ErrorMessage"/>.</summary>
    public bool IsAvailable { get; init; }

    /// <summary>Reason the metrics are unavailable.</summary>
    public string? ErrorMessage { get; init; }
}
