/*
 * Cancels one batch catalog job for the current organization and, depending on the command flags,
 * soft-deletes related photos, draft assets and the job record. The handler loads the job with its
 * non-deleted items, refuses completed jobs and treats an already-cancelled job as success. It
 * then marks unfinished items skipped and runs the optional deletions against those items. Every
 * database change is tracked and written by one SaveChangesAsync at the end, while storage file
 * deletions run earlier, inside the photo loop. Any exception is logged and returned as a failed
 * Result.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.BatchCatalog;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.BatchCatalog;

/// <summary>
/// Command to cancel a batch catalog job and clean up resources
/// </summary>
public class CancelBatchCatalogJobCommand : ICommand<Result<bool>>
{
    /// <summary>
    /// Job ID to cancel
    /// </summary>
    public Guid JobId { get; set; }

    /// <summary>
    /// Whether to delete photos that haven't been processed yet
    /// </summary>
    public bool DeleteUnprocessedPhotos { get; set; } = true;

    /// <summary>
    /// Whether to delete draft assets created for this job
    /// </summary>
    public bool DeleteDraftAssets { get; set; } = true;

    /// <summary>
    /// Whether to delete the job record entirely
    /// </summary>
    public bool DeleteJobRecord { get; set; } = false;

    /// <summary>
    /// Optional reason for cancellation
    /// </summary>
    public string? CancellationReason { get; set; }
}

/// <summary>
/// Handler for canceling batch catalog jobs
/// </summary>
public class CancelBatchCatalogJobCommandHandler : ICommandHandler<CancelBatchCatalogJobCommand, Result<bool>>
{
    /// <summary>
    /// Context, tenant, user, storage and logger services received through the constructor;
    /// HandleAsync reads all of them and none is reassigned.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ICurrentUserService _currentUserService;
    private readonly IStorageService _storageService;
    private readonly ILogger<CancelBatchCatalogJobCommandHandler> _logger;

    public CancelBatchCatalogJobCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ICurrentUserService currentUserService,
        IStorageService storageService,
        ILogger<CancelBatchCatalogJobCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _currentUserService = currentUserService;
        _storageService = storageService;
        _logger = logger;
    }

    public async Task<Result<bool>> HandleAsync(CancelBatchCatalogJobCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // An empty Guid means no tenant is resolved, so the handler stops before touching any
            // data.
            var organizationId = _tenantService.GetCurrentTenantId();
            if (organizationId == Guid.Empty)
            {
                return Result<bool>.Failure("No organization context available");
            }

            // The filtered Include loads only non-deleted items, so the loops and ID lists below
            // ignore soft-deleted items. Matching on OrganizationId means a job owned by another
            // organization gets the same "not found" answer as a missing job.
            var job = await _context.BatchCatalogJobs
                .Include(j => j.Items.Where(i => i.DeletedAt == null))
                .FirstOrDefaultAsync(j =>
                    j.Id == command.JobId &&
                    j.OrganizationId == organizationId &&
                    j.DeletedAt == null,
                    cancellationToken);

            if (job == null)
            {
                return Result<bool>.Failure("Batch catalog job not found");
            }

            // Completed jobs cannot be cancelled
            if (job.Status == BatchCatalogStatus.Completed)
            {
                return Result<bool>.Failure("Job is already completed and cannot be cancelled");
            }

            // Already cancelled
            if (job.Status == BatchCatalogStatus.Cancelled)
            {
                // Cancelling again is treated as success and changes nothing, so callers can
                // repeat the command.
                return Result<bool>.Success(true);
            }

            // These counters feed only the summary log entry written after the save.
            var pendingItemsCancelled = 0;
            var itemsAlreadyProcessed = 0;
            var photosDeleted = 0;
            var draftAssetsDeleted = 0;

            // Process items
            foreach (var item in job.Items)
            {
                // Completed items are counted but left as they are, so their results stay. For
                // example, 2 completed and 3 pending items give itemsAlreadyProcessed 2 and
                // pendingItemsCancelled 3.
                if (item.Status == BatchCatalogItemStatus.Completed)
                {
                    itemsAlreadyProcessed++;
                    continue; // Don't touch completed items
                }

                // Items in any status not listed here, and not Completed, are neither skipped nor
                // counted.
                if (item.Status == BatchCatalogItemStatus.Pending ||
                    item.Status == BatchCatalogItemStatus.Uploaded ||
                    item.Status == BatchCatalogItemStatus.Failed)
                {
                    pendingItemsCancelled++;
                    item.Skip(); // Mark as skipped so it's removed from queue
                }
            }

            // Delete unprocessed photos if requested
            if (command.DeleteUnprocessedPhotos)
            {
                // The filter selects every Skipped item, so photos of items skipped before this
                // call are included too. This list depends on the loop above having already run
                // Skip().
                var photoIdsToDelete = job.Items
                    .Where(i => i.Status == BatchCatalogItemStatus.Skipped && i.PhotoId.HasValue)
                    .Select(i => i.PhotoId!.Value)
                    .ToList();

                if (photoIdsToDelete.Any())
                {
                    // Photos that are already soft-deleted are not loaded, so they are neither
                    // counted nor sent to storage again.
                    var photos = await _context.Photos
                        .Where(p => photoIdsToDelete.Contains(p.Id) && p.DeletedAt == null)
                        .ToListAsync(cancellationToken);

                    foreach (var photo in photos)
                    {
                        photo.DeletedAt = DateTime.UtcNow;
                        photo.DeletedBy = _currentUserService.UserId.ToString();
                        photosDeleted++;

                        // Delete from storage
                        try
                        {
                            // A storage failure is only logged. The photo remains soft-deleted and
                            // counted, and the cancellation goes on.
                            await _storageService.DeleteFileAsync(photo.StorageUrl, cancellationToken);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Failed to delete blob {StorageUrl} for photo {PhotoId}",
                                photo.StorageUrl, photo.Id);
                        }
                    }
                }
            }

            // Delete draft assets if requested
            if (command.DeleteDraftAssets)
            {
                // Unlike the photo list, this takes draft asset IDs from items in every status,
                // including Completed ones.
                var draftAssetIdsToDelete = job.Items
                    .Where(i => i.DraftAssetId.HasValue)
                    .Select(i => i.DraftAssetId!.Value)
                    .ToList();

                if (draftAssetIdsToDelete.Any())
                {
                    // The IsDraft filter means an asset linked to an item but no longer a draft is
                    // never deleted here.
                    var draftAssets = await _context.RollingStocks
                        .Where(r => draftAssetIdsToDelete.Contains(r.Id) && r.DeletedAt == null && r.IsDraft)
                        .ToListAsync(cancellationToken);

                    foreach (var asset in draftAssets)
                    {
                        asset.DeletedAt = DateTime.UtcNow;
                        asset.DeletedBy = _currentUserService.UserId.ToString();
                        draftAssetsDeleted++;
                    }
                }
            }

            // Cancel the job
            job.Cancel(command.CancellationReason);

            // Optionally delete the job record
            if (command.DeleteJobRecord)
            {
                // The job is cancelled first and then soft-deleted, so the saved row carries both
                // the cancelled status and the deletion stamp.
                job.DeletedAt = DateTime.UtcNow;
                job.DeletedBy = _currentUserService.UserId.ToString();
                _logger.LogInformation("Soft-deleted job record {JobId}", job.Id);
            }

            // One save writes the item skips, the photo and asset soft-deletes and the job changes
            // together.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Cancelled batch job {JobId}: {Pending} pending cancelled, {Processed} already processed, {Photos} photos deleted, {Assets} draft assets deleted",
                command.JobId, pendingItemsCancelled, itemsAlreadyProcessed, photosDeleted, draftAssetsDeleted);

            MapJobToDto(job);
            return Result<bool>.Success(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to cancel batch catalog job {JobId}", command.JobId);
            // The exception message is passed back to the caller inside the failure text.
            return Result<bool>.Failure($"An error occurred: {ex.Message}");
        }
    }

    /// <summary>
    /// Copies the job's stored fields into a DTO and gets ProgressPercent and SuccessRate from the
    /// job's own calculation methods.
    /// </summary>
    private static BatchCatalogJobDto MapJobToDto(Domain.Entities.BatchCatalogJob job)
    {
        return new BatchCatalogJobDto
        {
            Id = job.Id,
            PublicId = job.PublicId,
            OrganizationId = job.OrganizationId,
            Mode = job.Mode,
            Status = job.Status,
            Name = job.Name,
            TotalItems = job.TotalItems,
            ProcessedItems = job.ProcessedItems,
            FailedItems = job.FailedItems,
            PendingItems = job.PendingItems,
            ProgressPercent = job.CalculateProgress(),
            SuccessRate = job.CalculateSuccessRate(),
            CreatedAt = job.CreatedAt,
            StartedAt = job.StartedAt,
            CompletedAt = job.CompletedAt,
            TotalCost = job.TotalCost,
            IdentificationSystemHint = job.IdentificationSystemHint,
            CountryCodeHint = job.CountryCodeHint,
            ErrorMessage = job.ErrorMessage
        };
    }
}
