namespace NorraTia.Application.Commands.Metrics;

/// <summary>
/// Command to capture daily dashboard metrics snapshots for all active organizations.
/// </summary>
public class CaptureDashboardMetricsCommand
{
    // No parameters needed - captures metrics for all active organizations
}

/// <summary>
/// Result of dashboard metrics capture operation.
/// </summary>
public class CaptureDashboardMetricsResult
{
    /// <summary>
    /// Indicates whether the operation completed successfully.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Optional error message if the operation failed.
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Number of organizations processed for metrics capture.
    /// </summary>
    public int OrganizationsProcessed { get; set; }

    /// <summary>
    /// Number of metrics snapshots created.
    /// </summary>
    public int SnapshotsCreated { get; set; }

    /// <summary>
    /// Number of organizations that encountered errors during processing.
    /// </summary>
    public int OrganizationsWithErrors { get; set; }
}
