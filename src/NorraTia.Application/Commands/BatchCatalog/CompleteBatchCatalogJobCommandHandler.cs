/*
 * Finishes a batch catalog job for the current organization. It loads the job with its non-deleted
 * items and rejects the request when the job is missing, already completed or cancelled, or still
 * has pending items that the command did not ask to skip. When promotion is requested, completed
 * items with a draft asset that are not excluded get their drafts promoted to active, and excluded
 * drafts are soft-deleted instead. Every change is stored by a single save. The result is a
 * partial success when any warning was raised and a full success otherwise, and any exception
 * becomes a failed result carrying its message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.BatchCatalog;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.BatchCatalog;

/// <summary>
/// Handler for completing a batch catalog job.
/// Finalizes the job and optionally promotes draft assets to active status.
/// </summary>
public class CompleteBatchCatalogJobCommandHandler : ICommandHandler<CompleteBatchCatalogJobCommand, CompleteBatchCatalogJobResult>
{
    /// <summary>
    /// The job, its items and the rolling stock rows are all loaded and changed through this
    /// context, then stored together by one SaveChangesAsync call.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<CompleteBatchCatalogJobCommandHandler> _logger;

    public CompleteBatchCatalogJobCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ICurrentUserService currentUserService,
        ILogger<CompleteBatchCatalogJobCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<CompleteBatchCatalogJobResult> HandleAsync(
        CompleteBatchCatalogJobCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // An empty id means there is no tenant, so the handler fails before running any query.
            var organizationId = _tenantService.GetCurrentTenantId();
            if (organizationId == Guid.Empty)
            {
                return CompleteBatchCatalogJobResult.Failed(command.JobId, "No organization context available");
            }

            // Get the job with all items
            var job = await _context.BatchCatalogJobs
                .Include(j => j.Items.Where(i => i.DeletedAt == null))
                .FirstOrDefaultAsync(j => j.Id == command.JobId && j.OrganizationId == organizationId && j.DeletedAt == null, cancellationToken);

            // The lookup also required the current organization and no deletion, so a job owned by
            // another organization is reported here as not found.
            if (job == null)
            {
                return CompleteBatchCatalogJobResult.Failed(command.JobId, "Batch catalog job not found");
            }

            // Completed and cancelled jobs are rejected, and any other job status goes on to
            // completion.
            if (job.Status == BatchCatalogStatus.Completed)
            {
                return CompleteBatchCatalogJobResult.Failed(command.JobId, "Job has already been completed");
            }

            if (job.Status == BatchCatalogStatus.Cancelled)
            {
                return CompleteBatchCatalogJobResult.Failed(command.JobId, "Cannot complete a cancelled job");
            }

            // Check for pending items
            var pendingItems = job.Items
                .Where(i => i.Status == BatchCatalogItemStatus.Pending ||
                           i.Status == BatchCatalogItemStatus.Processing ||
                           i.Status == BatchCatalogItemStatus.InProgress)
                .ToList();

            var skippedCount = 0;
            var warnings = new List<string>();

            // For example, with 3 pending items and SkipPendingItems false, the handler returns a
            // failure naming 3 items, and nothing has been changed or saved.
            if (pendingItems.Any() && !command.SkipPendingItems)
            {
                return CompleteBatchCatalogJobResult.Failed(
                    command.JobId,
                    $"Job has {pendingItems.Count} items still pending or processing. Set SkipPendingItems to true to complete anyway.");
            }

            if (pendingItems.Any() && command.SkipPendingItems)
            {
                foreach (var item in pendingItems)
                {
                    // Skip changes only the loaded item, and the change is stored by the save
                    // further down.
                    item.Skip();
                    skippedCount++;
                }
                warnings.Add($"{skippedCount} items were skipped (still pending when job was completed)");
            }

            // An excluded id may name the item or its draft asset
            bool IsExcluded(BatchCatalogItem i) => command.ExcludedItemIds.Contains(i.Id) ||
                (i.DraftAssetId.HasValue && command.ExcludedItemIds.Contains(i.DraftAssetId.Value));

            // Get successfully created draft assets
            var createdItems = job.Items
                .Where(i => i.Status == BatchCatalogItemStatus.Completed && i.DraftAssetId.HasValue)
                .Where(i => !IsExcluded(i))
                .ToList();

            var promotedCount = 0;
            var promotedAssetIds = new List<Guid>();

            // Promote draft assets to active if requested
            if (command.PromoteDraftsToActive && createdItems.Any())
            {
                // This repeats the HasValue check from createdItems, so every id taken here has a
                // value.
                var draftAssetIds = createdItems
                    .Where(i => i.DraftAssetId.HasValue)
                    .Select(i => i.DraftAssetId!.Value)
                    .ToList();

                // Only rows that are still drafts and not deleted are promoted. For example, 5
                // created items whose drafts include one already promoted yield 4 promotions, so
                // promotedCount can be lower than createdItems.Count.
                var draftAssets = await _context.RollingStocks
                    .Where(r => draftAssetIds.Contains(r.Id) &&
                               r.DeletedAt == null &&
                               r.IsDraft)
                    .ToListAsync(cancellationToken);

                foreach (var asset in draftAssets)
                {
                    asset.PromoteToActive();
                    promotedAssetIds.Add(asset.Id);
                    promotedCount++;
                }

                _logger.LogInformation("Promoted {Count} draft assets to active for job {JobId}",
                    promotedCount, command.JobId);
            }

            // Excluded drafts of this job are force-deleted (soft delete) instead of promoted.
            if (command.PromoteDraftsToActive && command.ExcludedItemIds.Any())
            {
                // This takes excluded items of any status, not just completed ones, as long as
                // they have a draft id. Deletion runs only when promotion was requested, so with
                // PromoteDraftsToActive false the excluded drafts are left untouched.
                var excludedDraftIds = job.Items
                    .Where(i => i.DraftAssetId.HasValue && IsExcluded(i))
                    .Select(i => i.DraftAssetId!.Value)
                    .ToList();

                var excludedDrafts = await _context.RollingStocks
                    .Where(r => excludedDraftIds.Contains(r.Id) && r.DeletedAt == null && r.IsDraft)
                    .ToListAsync(cancellationToken);

                foreach (var asset in excludedDrafts)
                {
                    asset.Delete();
                }
            }

            // Report any excluded items
            if (command.ExcludedItemIds.Any())
            {
                // This counts every loaded item excluded by its own id or its draft's id, whatever
                // its status, so an excluded failed item still adds to this warning. Ids that match
                // no item are ignored.
                var excludedCount = job.Items.Count(IsExcluded);
                // If no excluded id matches a loaded item, no warning is added.
                if (excludedCount > 0)
                {
                    warnings.Add($"{excludedCount} items were excluded from promotion");
                }
            }

            // Complete the job
            job.MarkCompleted();

            // Store completion notes if provided
            if (!string.IsNullOrWhiteSpace(command.CompletionNotes))
            {
                // The notes are written through SetErrorMessage with a prefix, so the DTO returns
                // them in its ErrorMessage field.
                job.SetErrorMessage($"Completion notes: {command.CompletionNotes}");
            }

            // Skips, promotions, deletions, completion and notes are all written in this one save,
            // so a failure here leaves none of them stored.
            await _context.SaveChangesAsync(cancellationToken);

            // The processed and failed counts are read from the job, while the skipped and
            // promoted counts come from this call's local counters.
            _logger.LogInformation(
                "Completed batch job {JobId}: {Processed} processed, {Failed} failed, {Skipped} skipped, {Promoted} promoted",
                command.JobId, job.ProcessedItems, job.FailedItems, skippedCount, promotedCount);

            var jobDto = MapJobToDto(job);

            // Any warning about skipped or excluded items selects partial success. That path
            // passes no created count, promoted count, promoted ids or cost, even when drafts were
            // promoted.
            if (warnings.Any())
            {
                return CompleteBatchCatalogJobResult.PartialSuccess(
                    command.JobId,
                    jobDto,
                    job.ProcessedItems,
                    job.FailedItems,
                    skippedCount,
                    warnings);
            }

            // The created count is completed items with a draft, after exclusions, whether or not
            // promotion was requested.
            return CompleteBatchCatalogJobResult.Succeeded(
                command.JobId,
                jobDto,
                job.ProcessedItems,
                job.FailedItems,
                createdItems.Count,
                promotedCount,
                promotedAssetIds,
                job.TotalCost);
        }
        catch (Exception ex)
        {
            // Exceptions from queries or the save, including cancellation, are logged and returned
            // as a failed result instead of being rethrown.
            _logger.LogError(ex, "Failed to complete batch catalog job {JobId}", command.JobId);
            return CompleteBatchCatalogJobResult.Failed(command.JobId, $"An error occurred: {ex.Message}");
        }
    }

    /// <summary>
    /// Copies the job's fields into the DTO. Progress and success rate are computed by the job at
    /// mapping time, so they reflect its state after MarkCompleted.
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
