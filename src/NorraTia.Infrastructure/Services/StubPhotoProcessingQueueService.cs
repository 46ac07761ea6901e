/*
 * Stands in for the photo processing queue by logging each request at Debug level and finishing at
 * once; nothing is queued or kept between calls.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Stub implementation of IPhotoProcessingQueueService for Development environment.
/// Logs queue operations without actually queuing to Service Bus.
/// </summary>
public class StubPhotoProcessingQueueService : IPhotoProcessingQueueService
{
    private readonly ILogger<StubPhotoProcessingQueueService> _logger;

    public StubPhotoProcessingQueueService(ILogger<StubPhotoProcessingQueueService> logger)
    {
        _logger = logger;
    }

    public Task QueuePhotoForProcessingAsync(
        Guid photoId,
        Guid organizationId,
        CancellationToken cancellationToken = default,
        int priority = 5)
    {
        // Priority is logged but has no effect, and the cancellation token is ignored.
        _logger.LogDebug(
            "[STUB] Would queue photo {PhotoId} for organization {OrganizationId} with priority {Priority}",
            photoId, organizationId, priority);
        return Task.CompletedTask;
    }

    public Task<int> QueuePhotosForProcessingAsync(
        IEnumerable<PhotoQueueItem> photos,
        CancellationToken cancellationToken = default)
    {
        // Count() enumerates the sequence once to size it; an empty sequence logs and returns 0,
        // and the items themselves are never read.
        var count = photos.Count();
        _logger.LogDebug(
            "[STUB] Would queue {Count} photos for processing",
            count);
        return Task.FromResult(count);
    }
}
