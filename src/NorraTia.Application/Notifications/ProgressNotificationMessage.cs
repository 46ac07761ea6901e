/*
 * Defines the progress messages for photo, batch, generic job and CSV import work, plus a message
 * for a queued CSV wishlist import. The four progress types share an abstract base that carries
 * the organization, an optional user and a creation time. Each progress type fixes its own
 * NotificationType string, so a receiver can tell them apart. The import message stands alone: it
 * does not derive from the base and has no NotificationType.
 */
namespace NorraTia.Application.Notifications;

/// <summary>
/// Base class for progress notification messages.
/// </summary>
public abstract class ProgressNotificationMessage
{
    public Guid OrganizationId { get; set; }
    public Guid? UserId { get; set; }
    /// <summary>
    /// Defaults to the UTC time at which the object is constructed, not when it is sent; the setter
    /// can replace it.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Get-only and abstract, so each subclass returns one fixed string that cannot be set on an
    /// instance.
    /// </summary>
    public abstract string NotificationType { get; }
}

/// <summary>
/// Progress notification for individual photo processing.
/// </summary>
public class PhotoProgressNotification : ProgressNotificationMessage
{
    public Guid PhotoId { get; set; }
    public string Status { get; set; } = "Processing";
    public decimal? Confidence { get; set; }
    public string? ErrorMessage { get; set; }
    public Guid? RollingStockId { get; set; }
    public bool CreatedRollingStock { get; set; }
    public Guid? VisionBatchId { get; set; }
    public override string NotificationType => "PhotoProgress";
}

/// <summary>
/// Progress notification for batch completion.
/// </summary>
public class BatchProgressNotification : ProgressNotificationMessage
{
    public Guid BatchId { get; set; }
    public int Total { get; set; }
    public int Succeeded { get; set; }
    public int Failed { get; set; }
    /// <summary>
    /// Not derived here from Total, Succeeded and Failed; whoever builds the message must set it.
    /// </summary>
    public decimal PercentComplete { get; set; }
    public string Status { get; set; } = "InProgress";
    public int? EstimatedCostInCents { get; set; }
    public int? ActualCostInCents { get; set; }
    public override string NotificationType => "BatchProgress";
}

/// <summary>
/// Generic progress notification for long-running jobs.
/// </summary>
public class JobProgressNotification : ProgressNotificationMessage
{
    public Guid JobId { get; set; }
    public string JobType { get; set; } = string.Empty;
    public string Status { get; set; } = "Processing";
    public decimal PercentComplete { get; set; }
    public int ItemsProcessed { get; set; }
    public int TotalItems { get; set; }
    public string? ErrorMessage { get; set; }
    public override string NotificationType => "JobProgress";
}

/// <summary>
/// Message for CSV wishlist import job processing.
/// </summary>
public class WishlistCsvImportMessage
{
    public Guid ImportJobId { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid UserId { get; set; }
    public string CsvContent { get; set; } = string.Empty;
    /// <summary>
    /// Has no default, so it stays DateTime.MinValue unless the sender sets it.
    /// </summary>
    public DateTime QueuedAt { get; set; }
}

/// <summary>
/// Progress notification for CSV import operations.
/// </summary>
public class CsvImportProgressNotification : ProgressNotificationMessage
{
    public Guid ImportJobId { get; set; }
    public int TotalRows { get; set; }
    public int ProcessedRows { get; set; }
    public int SuccessCount { get; set; }
    public int FailureCount { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null.
    /// </summary>
    public List<string> Errors { get; set; } = new();
    public string Status { get; set; } = "Processing";
    public override string NotificationType => "CsvImportProgress";
}
