/*
 * Stands in for the batch catalog queue by writing each request to the log and completing at once.
 * It keeps no state between calls beyond the injected logger. The job-wide method reports zero
 * items, while the list method reports how many it received.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Stub implementation of <see cref="IBatchCatalogQueueService"/> for Development environment.
/// Logs queue operations without actually queuing to Service Bus.
/// </summary>
public class StubBatchCatalogQueueService : IBatchCatalogQueueService
{
    private readonly ILogger<StubBatchCatalogQueueService> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="StubBatchCatalogQueueService"/> class.
    /// </summary>
    public StubBatchCatalogQueueService(ILogger<StubBatchCatalogQueueService> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public Task QueueItemForProcessingAsync(
        Guid itemId,
        Guid jobId,
        Guid organizationId,
        Guid photoId,
        int sequenceNumber,
        string? originalFileName = null,
        int priority = 5,
        CancellationToken cancellationToken = default)
    {
        // Organization id, priority and the cancellation token are accepted but neither logged nor
        // used.
        _logger.LogInformation(
            "[STUB] Would queue batch catalog item - ItemId: {ItemId}, JobId: {JobId}, PhotoId: {PhotoId}, Sequence: {Seq}, File: {File}",
            itemId, jobId, photoId, sequenceNumber, originalFileName);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task<int> QueueItemsForProcessingAsync(
        IEnumerable<BatchCatalogQueueItem> items,
        CancellationToken cancellationToken = default)
    {
        // Copying to a list enumerates the input once, so the count and the loop see the same
        // items even for a lazy source; a null sequence throws here.
        var itemList = items.ToList();
        _logger.LogInformation(
            "[STUB] Would queue {Count} batch catalog items for processing",
            itemList.Count);

        foreach (var item in itemList)
        {
            // Per-item lines use Debug level, so they appear only when that level is enabled.
            _logger.LogDebug(
                "[STUB]   - ItemId: {ItemId}, JobId: {JobId}, Sequence: {Seq}",
                item.ItemId, item.JobId, item.SequenceNumber);
        }

        return Task.FromResult(itemList.Count);
    }

    /// <inheritdoc />
    public Task<int> QueueJobItemsForProcessingAsync(
        Guid jobId,
        Guid organizationId,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation(
            "[STUB] Would queue all pending items for job {JobId} (OrgId: {OrgId})",
            jobId, organizationId);
        // No pending items are looked up, so this always returns 0.
        return Task.FromResult(0);
    }
}
