namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for queuing photos for grading and metadata extraction.
/// </summary>
public interface IPhotoProcessingQueueService
{
    /// <summary>
    /// Queues a single photo for grading and metadata extraction.
    /// </summary>
    /// <param name="photoId">Photo ID to process</param>
    /// <param name="organizationId">Organization ID for multi-tenant isolation</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <param name="priority">Priority level (default 5)</param>
    Task QueuePhotoForProcessingAsync(
        Guid photoId, Guid organizationId,
        CancellationToken cancellationToken = default, int priority = 5);

    /// <summary>
    /// Queues multiple photos for grading and metadata extraction.
    /// </summary>
    /// <param name="photos">Collection of photo IDs to process</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Number of photos successfully queued</returns>
    Task<int> QueuePhotosForProcessingAsync(
        IEnumerable<PhotoQueueItem> photos,
        CancellationToken cancellationToken = default);
}

