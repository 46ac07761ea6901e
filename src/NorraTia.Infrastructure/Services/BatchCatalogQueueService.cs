/*
 * Sends batch catalog items to an Azure Service Bus queue as JSON messages for later processing.
 * The single-item and multi-item methods each open a short-lived sender on one fixed queue and
 * build their messages through a shared factory, so every message has the same body shape and
 * application properties. The job-level method reads a job's eligible items from the database,
 * ordered by sequence number, and passes them to the multi-item method, which sends them in chunks
 * of at most 100. Every failure is logged with its identifiers and rethrown to the caller.
 */
using Azure.Messaging.ServiceBus;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using System.Text.Json;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Service Bus implementation of the batch catalog queue service.
/// Handles reliable queuing of batch catalog items for async AI processing.
/// </summary>
public class BatchCatalogQueueService : IBatchCatalogQueueService
{
    private readonly ServiceBusClient _serviceBusClient;
    private readonly IApplicationDbContext _context;
    private readonly ILogger<BatchCatalogQueueService> _logger;
    /// <summary>
    /// Every send in this class goes to this one queue name.
    /// </summary>
    private const string QueueName = "batch-catalog-processing-queue";
    /// <summary>
    /// Caps how many messages go into one SendMessagesAsync call.
    /// </summary>
    private const int MaxBatchSize = 100;

    public BatchCatalogQueueService(
        ServiceBusClient serviceBusClient,
        IApplicationDbContext context,
        ILogger<BatchCatalogQueueService> logger)
    {
        _serviceBusClient = serviceBusClient;
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Queue a single batch catalog item for AI processing.
    /// </summary>
    public async Task QueueItemForProcessingAsync(
        Guid itemId,
        Guid jobId,
        Guid organizationId,
        Guid photoId,
        int sequenceNumber,
        string? originalFileName = null,
        int priority = 5,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // A new sender is created per call, and the await using disposes it when the method
            // exits, including on failure.
            await using var sender = _serviceBusClient.CreateSender(QueueName);
            
            var item = new BatchCatalogQueueItem(
                ItemId: itemId,
                JobId: jobId,
                OrganizationId: organizationId,
                PhotoId: photoId,
                SequenceNumber: sequenceNumber,
                OriginalFileName: originalFileName,
                Priority: priority
            );

            var message = CreateMessage(item);
            await sender.SendMessageAsync(message, cancellationToken);

            _logger.LogInformation(
                "📤 Queued batch catalog item for processing - ItemId: {ItemId}, JobId: {JobId}, Sequence: {Seq}",
                itemId, jobId, sequenceNumber);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, 
                "❌ Failed to queue batch catalog item - ItemId: {ItemId}, JobId: {JobId}",
                itemId, jobId);
            // A bare throw keeps the original stack trace after the failure is logged.
            throw;
        }
    }

    /// <summary>
    /// Queue multiple batch catalog items for AI processing.
    /// </summary>
    public async Task<int> QueueItemsForProcessingAsync(
        IEnumerable<BatchCatalogQueueItem> items,
        CancellationToken cancellationToken = default)
    {
        // Materializing the input means it is enumerated once, and its count can be reported if a
        // send fails.
        var itemList = items.ToList();
        if (itemList.Count == 0) return 0;

        var enqueuedCount = 0;

        try
        {
            // One sender is shared by every chunk in this call.
            await using var sender = _serviceBusClient.CreateSender(QueueName);

            // Process in batches of MaxBatchSize
            var messages = new List<ServiceBusMessage>();

            foreach (var item in itemList)
            {
                messages.Add(CreateMessage(item));

                // With 250 items, this sends 100, then 100, and the remaining 50 go in the final
                // send after the loop.
                if (messages.Count >= MaxBatchSize)
                {
                    await sender.SendMessagesAsync(messages, cancellationToken);
                    // The count grows only after a chunk's send returns, so the error log reports
                    // only whole chunks already sent. Those chunks are not undone when a later one
                    // fails.
                    enqueuedCount += messages.Count;
                    _logger.LogInformation("📤 Sent batch of {Count} messages to queue", messages.Count);
                    // Clearing the list after each send stops messages from being sent twice. It
                    // also lets the list be reused for the next chunk.
                    messages.Clear();
                }
            }

            // Send remaining messages
            if (messages.Count > 0)
            {
                await sender.SendMessagesAsync(messages, cancellationToken);
                enqueuedCount += messages.Count;
                _logger.LogInformation("📤 Sent final batch of {Count} messages to queue", messages.Count);
            }

            _logger.LogInformation("✅ Queued {Count} batch catalog items for processing", enqueuedCount);
            return enqueuedCount;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, 
                "❌ Failed to queue batch catalog items - Attempted: {Count}, Queued: {Queued}",
                itemList.Count, enqueuedCount);
            throw;
        }
    }

    /// <summary>
    /// Queue all pending batch catalog items for a job for AI processing.
    /// </summary>
    public async Task<int> QueueJobItemsForProcessingAsync(
        Guid jobId,
        Guid organizationId,
        CancellationToken cancellationToken = default)
    {
        // The query keeps items of this job and organization that are not soft-deleted, have a
        // photo and are PhotoUploaded or Pending. Because of the HasValue filter, PhotoId!.Value
        // cannot fail. Every item is given priority 5.
        try
        {
            // Get all pending items for this job
            var pendingItems = await _context.BatchCatalogItems
                .Where(i => i.BatchCatalogJobId == jobId
                         && i.OrganizationId == organizationId
                         && i.DeletedAt == null
                         && i.PhotoId.HasValue  // Photo uploaded
                         && (i.Status == BatchCatalogItemStatus.PhotoUploaded
                             || i.Status == BatchCatalogItemStatus.Pending))
                .OrderBy(i => i.SequenceNumber)
                .Select(i => new BatchCatalogQueueItem(
                    i.Id,
                    i.BatchCatalogJobId,
                    i.OrganizationId,
                    i.PhotoId!.Value,
                    i.SequenceNumber,
                    i.OriginalFileName,
                    5  // Default priority
                ))
                .ToListAsync(cancellationToken);

            // Returning early means no sender is created and no messages are sent for a job with
            // nothing to queue.
            if (pendingItems.Count == 0)
            {
                _logger.LogInformation("No pending items found for job {JobId}", jobId);
                return 0;
            }

            _logger.LogInformation(
                "📋 Found {Count} pending items for job {JobId}",
                pendingItems.Count, jobId);

            // If a send fails, both the called method and this catch log the error before it is
            // rethrown.
            return await QueueItemsForProcessingAsync(pendingItems, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Failed to queue items for job {JobId}", jobId);
            throw;
        }
    }

    /// <summary>
    /// Serializes the item with a UTC enqueue time into a JSON body. The identifiers are also
    /// copied into application properties, so a receiver can read them without parsing the body.
    /// </summary>
    private static ServiceBusMessage CreateMessage(BatchCatalogQueueItem item)
    {
        var messageBody = JsonSerializer.Serialize(new
        {
            item.ItemId,
            item.JobId,
            item.OrganizationId,
            item.PhotoId,
            item.SequenceNumber,
            item.OriginalFileName,
            item.Priority,
            EnqueuedAt = DateTime.UtcNow,
            RetryCount = false
        });

        return new ServiceBusMessage(messageBody)
        {
            MessageId = Guid.NewGuid().ToString(),
            ContentType = "application/json",
            Subject = "BatchCatalogItemProcessing",
            ApplicationProperties =
            {
                { "ItemId", item.ItemId.ToString() },
                { "JobId", item.JobId.ToString() },
                { "OrganizationId", item.OrganizationId.ToString() },
                { "PhotoId", item.PhotoId.ToString() },
                { "SequenceNumber", item.SequenceNumber },
                { "EnqueuedAt", DateTime.UtcNow.ToString("O") }
            }
        };
    }
}
