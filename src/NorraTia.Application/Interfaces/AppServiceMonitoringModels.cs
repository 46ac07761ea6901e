using System;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Azure Monitor — Web App resource metrics and HTTP activity.
/// </summary>
public record AppServiceMetrics
{
    /// <summary>CPU usage percentage (0-100).</summary>
    public double CpuPercentage { get; init; }

    /// <summary>Memory usage percentage (0-100) when reported by the platform.</summary>
    public double MemoryPercentage { get; init; }

    /// <summary>Memory working set in bytes.</summary>
    public long MemoryWorkingSetBytes { get; init; }

    /// <summary>Total HTTP requests.</summary>
    public long RequestsTotal { get; init; }

    /// <summary>Requests per minute.</summary>
    public long RequestsPerMinute { get; init; }

    /// <summary>Average response time in milliseconds.</summary>
    public double AvgResponseTimeMs { get; init; }

    /// <summary>HTTP 5xx error count.</summary>
    public long Http5xxErrors { get; init; }

    /// <summary>HTTP 4xx count.</summary>
    public long Http4xxErrors { get; init; }

    /// <summary>Timestamp of metrics query.</summary>
    public DateTime QueriedAt { get; init; }

    /// <summary>Whether metrics were successfully retrieved.</summary>
    public bool IsAvailable { get; init; }

    /// <summary>Error message if retrieval failed.</summary>
    public string? ErrorMessage { get; init; }
}

/// <summary>
/// Metrics for Azure Functions resource (serverless compute).
/// </summary>
public record FunctionsMetrics
{
    /// <summary>Total executions in the period.</summary>
    public long ExecutionsTotal { get; init; }
    
    /// <summary>Executions that succeeded.</summary>
    public long ExecutionsSucceeded { get; init; }
    
    /// <summary>Executions that failed.</summary>
    public long ExecutionsFailed { get; init; }
    
    /// <summary>Success percentage (0-100).</summary>
    public double SuccessPercentage { get; init; }
    
    /// <summary>Average execution duration in milliseconds.</summary>
    public double AvgDurationMs { get; init; }
    
    /// <summary>Timestamp of metrics query.</summary>
    public DateTime QueriedAt { get; init; }
    
    /// <summary>Whether metrics were successfully retrieved.</summary>
    public bool IsAvailable { get; init; }
    
    /// <summary>Error message if retrieval failed.</summary>
    public string? ErrorMessage { get; init; }
}
