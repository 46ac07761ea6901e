namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for queuing batch catalog items for background processing
/// </summary>
public interface IBatchCatalogQueueService
{
    /// <summary>
    /// Queues a single item for processing
    /// </summary>
    Task QueueItemForProcessingAsync(
        Guid itemId,
        Guid jobId,
        Guid organizationId,
        Guid photoId,
        int sequenceNumber,
        string? originalFileName = null,
        int priority = 5,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Queues multiple items for processing in a batch
    /// </summary>
    Task<int> QueueItemsForProcessingAsync(
        IEnumerable<BatchCatalogQueueItem> items,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Queues all pending items for a job
    /// </summary>
    Task<int> QueueJobItemsForProcessingAsync(
        Guid jobId,
        Guid organizationId,
        CancellationToken cancellationToken = default);
}
