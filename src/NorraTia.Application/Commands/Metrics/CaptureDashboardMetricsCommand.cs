using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Metrics;

/// <summary>
/// Command to capture daily metrics snapshots for all active organizations.
/// </summary>
public class CaptureDashboardMetricsCommand : ICommand<CaptureDashboardMetricsResult>
{
}

/// <summary>
/// Result of the CaptureDashboardMetricsCommand execution.
/// </summary>
public class CaptureDashboardMetricsResult
{
/// <summary>
/// Gets or sets a value indicating whether the operation was successful.
/// </summary>
public bool Success { get; set; }

/// <summary>
/// Gets or sets the number of organizations processed.
/// </summary>
public int OrganizationsProcessed { get; set; }

/// <summary>
/// Gets or sets the number of snapshots created.
/// </summary>
public int SnapshotsCreated { get; set; }

/// <summary>
/// Gets or sets the number of organizations that failed to process.
/// </summary>
public int OrganizationsWithErrors { get; set; }

/// <summary>
/// Gets or sets the error message if the operation failed.
/// </summary>
public string? ErrorMessage { get; set; }
}
