using NorraTia.Application.Commands.BatchCatalog;
using NorraTia.Application.DTOs.BatchCatalog;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for sending real-time batch catalog notifications via SignalR and FCM
/// </summary>
public interface IBatchCatalogNotificationService
{
    /// <summary>
    /// Notifies when an item starts processing
    /// </summary>
    Task NotifyItemProcessingAsync(
        Guid jobId,
        Guid itemId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Notifies when an item completes processing successfully
    /// </summary>
    Task NotifyItemCompletedAsync(
        Guid jobId,
        BatchCatalogItemDto item,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Notifies when an item fails to process
    /// </summary>
    Task NotifyItemFailedAsync(
        Guid jobId,
        Guid itemId,
        string errorMessage,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Notifies job progress update
    /// </summary>
    Task NotifyJobProgressAsync(
        Guid jobId,
        Guid organizationId,
        BatchJobProgressDto progress,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Notifies when job is completed
    /// </summary>
    Task NotifyJobCompletedAsync(
        Guid jobId,
        Guid organizationId,
        BatchCatalogJobDto job,
        CancellationToken cancellationToken = default);
}
