/*
 * Turns batch catalog events into progress notices. Item events go through PublishItemAsync, which
 * reads the item's organization and photo and publishes a photo progress notice with the job id as
 * its batch id. Job progress and job completion publish batch progress notices built from the DTOs
 * they are given. Completion also reads the job's creator and, when that value parses as a Guid,
 * pushes a summary to that user.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Commands.BatchCatalog;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.BatchCatalog;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Notifications;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Batch catalog notices on the progress channel (item events as photo progress, job events as
/// batch progress); a completed job is also pushed to the user who created it.
/// </summary>
public class BatchCatalogNotificationService : IBatchCatalogNotificationService
{
    private readonly IApplicationDbContext _context;
    private readonly IProgressNotificationService _progressNotificationService;
    private readonly IPushNotificationService _pushNotificationService;

    public BatchCatalogNotificationService(
        IApplicationDbContext context,
        IProgressNotificationService progressNotificationService,
        IPushNotificationService pushNotificationService)
    {
        _context = context;
        _progressNotificationService = progressNotificationService;
        _pushNotificationService = pushNotificationService;
    }

    /// <summary>
    /// Processing and failed notices carry no confidence. Only the completed notice passes the
    /// item's AI confidence, and only the failed notice passes an error message.
    /// </summary>
    public Task NotifyItemProcessingAsync(Guid jobId, Guid itemId, CancellationToken cancellationToken = default)
        => PublishItemAsync(jobId, itemId, "Processing", null, null, cancellationToken);

    public Task NotifyItemCompletedAsync(Guid jobId, BatchCatalogItemDto item, CancellationToken cancellationToken = default)
        => PublishItemAsync(jobId, item.Id, "Completed", item.AiConfidence, null, cancellationToken);

    public Task NotifyItemFailedAsync(Guid jobId, Guid itemId, string errorMessage, CancellationToken cancellationToken = default)
        => PublishItemAsync(jobId, itemId, "Failed", null, errorMessage, cancellationToken);

    /// <summary>
    /// Progress notices always report the status "InProgress"; the final status is sent only on
    /// completion.
    /// </summary>
    public Task NotifyJobProgressAsync(Guid jobId, Guid organizationId, BatchJobProgressDto progress, CancellationToken cancellationToken = default)
        => _progressNotificationService.PublishBatchProgressAsync(new BatchProgressNotification
        {
            OrganizationId = organizationId,
            BatchId = jobId,
            Total = progress.TotalItems,
            Succeeded = progress.CompletedItems,
            Failed = progress.FailedItems,
            PercentComplete = progress.ProgressPercent,
            Status = "InProgress"
        }, cancellationToken);

    public async Task NotifyJobCompletedAsync(Guid jobId, Guid organizationId, BatchCatalogJobDto job, CancellationToken cancellationToken = default)
    {
        // This is published before the creator lookup, so the progress channel hears of completion
        // even when no push follows. Succeeded is taken from ProcessedItems here, and Status is
        // the name of the job status.
        await _progressNotificationService.PublishBatchProgressAsync(new BatchProgressNotification
        {
            OrganizationId = organizationId,
            BatchId = jobId,
            Total = job.TotalItems,
            Succeeded = job.ProcessedItems,
            Failed = job.FailedItems,
            PercentComplete = job.ProgressPercent,
            Status = job.Status.ToString()
        }, cancellationToken);

        // The job is read past the query filters, as the item lookup below is. CreatedBy is read
        // as text; a missing job or a value that is not a Guid skips the push.
        var createdBy = await _context.BatchCatalogJobs.IgnoreQueryFilters()
            .Where(j => j.Id == jobId)
            .Select(j => j.CreatedBy)
            .FirstOrDefaultAsync(cancellationToken);
        if (Guid.TryParse(createdBy, out var userId))
        {
            // When the job has no name the text starts with "Your batch", e.g. "Your batch: 8 of
            // 10 items processed, 2 failed.".
            await _pushNotificationService.SendPushNotificationAsync(userId, "Batch catalog finished",
                $"{job.Name ?? "Your batch"}: {job.ProcessedItems} of {job.TotalItems} items processed, {job.FailedItems} failed.",
                cancellationToken: cancellationToken);
        }
    }

    /// <summary>
    /// Background runs carry no tenant, so the item is read past the query filters for its
    /// organization and photo.
    /// </summary>
    private async Task PublishItemAsync(Guid jobId, Guid itemId, string status, decimal? confidence, string? errorMessage, CancellationToken cancellationToken)
    {
        // Only the two ids are selected; an item that is not found publishes nothing.
        var item = await _context.BatchCatalogItems.IgnoreQueryFilters()
            .Where(i => i.Id == itemId)
            .Select(i => new { i.OrganizationId, i.PhotoId })
            .FirstOrDefaultAsync(cancellationToken);
        if (item is null)
        {
            return;
        }
        // An item with no photo is published with Guid.Empty as its photo id.
        await _progressNotificationService.PublishPhotoProgressAsync(new PhotoProgressNotification
        {
            OrganizationId = item.OrganizationId,
            PhotoId = item.PhotoId ?? Guid.Empty,
            VisionBatchId = jobId,
            Status = status,
            Confidence = confidence,
            ErrorMessage = errorMessage
        }, cancellationToken);
    }
}
