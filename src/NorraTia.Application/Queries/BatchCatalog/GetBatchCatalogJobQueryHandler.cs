/*
 * Loads one batch catalog job of the current tenant and returns it as a DTO wrapped in a Result.
 * HandleAsync first needs a tenant, then picks the Guid or public-ID lookup, maps the job, and,
 * when asked, adds one page of its items. For those items it fetches their photos in a single
 * query and builds URL dictionaries that MapItemToDto reads. It ends by counting the draft assets.
 * A missing tenant or job comes back as a failed Result rather than an exception.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.BatchCatalog;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.BatchCatalog;

/// <summary>
/// Handler to get a batch catalog job by ID or public ID.
/// </summary>
public class GetBatchCatalogJobQueryHandler : IQueryHandler<GetBatchCatalogJobQuery, Result<BatchCatalogJobDto>>
{
    private readonly IApplicationDbContext _context;
    /// <summary>
    /// Supplies the organization that scopes every job lookup.
    /// </summary>
    private readonly ITenantService _tenantService;
    private readonly IStorageService _storageService;

    public GetBatchCatalogJobQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        IStorageService storageService)
    {
        _context = context;
        _tenantService = tenantService;
        _storageService = storageService;
    }

    public async Task<Result<BatchCatalogJobDto>> HandleAsync(
        GetBatchCatalogJobQuery query,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.CurrentTenantId;
        // Without a tenant, no query runs at all.
        if (organizationId == null)
        {
            return Result<BatchCatalogJobDto>.Failure("No organization context");
        }

        // Find by ID or public ID
        BatchCatalogJob? job;
        // A JobId that parses as a Guid is looked up only by primary key and never falls back to
        // the public ID. A value such as "batch-12" fails to parse and goes to the public ID
        // lookup.
        if (Guid.TryParse(query.JobId, out var jobId))
        {
            job = await GetJobByIdAsync(jobId, organizationId.Value, query, cancellationToken);
        }
        else
        {
            job = await GetJobByPublicIdAsync(query.JobId, organizationId.Value, query, cancellationToken);
        }

        // A job that doesn't exist, belongs to another organization or is soft-deleted all give
        // this same message.
        if (job == null)
        {
            return Result<BatchCatalogJobDto>.Failure("Job not found");
        }

        // Build the DTO
        var dto = MapJobToDto(job);

        // Include items if requested
        if (query.IncludeItems)
        {
            // Ordering by SequenceNumber before Skip and Take keeps pages stable; without an order
            // the database may return rows in any order between calls.
            // Apply pagination
            IQueryable<BatchCatalogItem> paginatedQuery = _context.BatchCatalogItems
                .Where(i => i.BatchCatalogJobId == job.Id && i.DeletedAt == null)
                .OrderBy(i => i.SequenceNumber);
            // A Skip of zero or less leaves the query unskipped.
            if (query.Skip > 0)
            {
                paginatedQuery = paginatedQuery.Skip(query.Skip);
            }
            // With no MaxItems, every remaining item is returned. With Skip 20 and MaxItems 10,
            // the result holds the items with the 21st to 30th lowest SequenceNumber.
            if (query.MaxItems.HasValue)
            {
                paginatedQuery = paginatedQuery.Take(query.MaxItems.Value);
            }

            var items = await paginatedQuery.ToListAsync(cancellationToken);

            // Get photo URLs if requested
            Dictionary<Guid, string>? photoUrls = null;
            Dictionary<Guid, string>? thumbnailUrls = null;

            if (query.IncludePhotoUrls)
            {
                // Only the photo IDs on the current page are collected, so one query with Contains
                // fetches just those photos. Soft-deleted photos are left out, so their items get
                // no URLs.
                var photoIds = items.Where(i => i.PhotoId.HasValue).Select(i => i.PhotoId!.Value).ToList();
                var photos = await _context.Photos
                    .Where(p => photoIds.Contains(p.Id) && p.DeletedAt == null)
                    .ToListAsync(cancellationToken);

                // The dictionaries exist only when IncludePhotoUrls is set. Otherwise both stay
                // null and MapItemToDto skips the URL step.
                photoUrls = new Dictionary<Guid, string>();
                thumbnailUrls = new Dictionary<Guid, string>();

                foreach (var photo in photos)
                {
                    // Null or empty URLs are not stored, so the item's URL stays null instead of
                    // becoming an empty string.
                    if (!string.IsNullOrEmpty(photo.StorageUrl))
                    {
                        photoUrls[photo.Id] = photo.StorageUrl;
                    }
                    if (!string.IsNullOrEmpty(photo.ThumbnailUrl))
                    {
                        thumbnailUrls[photo.Id] = photo.ThumbnailUrl;
                    }
                }
            }

            // Map items
            dto.Items = items.Select(i => MapItemToDto(i, photoUrls, thumbnailUrls)).ToList();
        }

        // Count draft assets
        dto.DraftAssetsCreated = await _context.BatchCatalogItems
            .CountAsync(i => i.BatchCatalogJobId == job.Id && i.DraftAssetId != null && i.DeletedAt == null, cancellationToken);

        // DraftAssetsCreated, set just above, counts every non-deleted item of the job that has a
        // draft asset. Skip, MaxItems and IncludeItems don't change it.
        return Result<BatchCatalogJobDto>.Success(dto);
    }

    /// <summary>
    /// Matches on ID, organization and a null DeletedAt, and returns null when no row fits.
    /// </summary>
    private async Task<BatchCatalogJob?> GetJobByIdAsync(
        Guid jobId,
        Guid organizationId,
        GetBatchCatalogJobQuery query,
        CancellationToken cancellationToken)
    {
        return await _context.BatchCatalogJobs
            .FirstOrDefaultAsync(j =>
                j.Id == jobId &&
                j.OrganizationId == organizationId &&
                j.DeletedAt == null,
                cancellationToken);
    }

    /// <summary>
    /// Same match as GetJobByIdAsync, but on the PublicId string.
    /// </summary>
    private async Task<BatchCatalogJob?> GetJobByPublicIdAsync(
        string publicId,
        Guid organizationId,
        GetBatchCatalogJobQuery query,
        CancellationToken cancellationToken)
    {
        return await _context.BatchCatalogJobs
            .FirstOrDefaultAsync(j =>
                j.PublicId == publicId &&
                j.OrganizationId == organizationId &&
                j.DeletedAt == null,
                cancellationToken);
    }

    /// <summary>
    /// Progress and success rate come from the job's own calculation methods. Items is not set
    /// here; HandleAsync fills it only when IncludeItems is true.
    /// </summary>
    private static BatchCatalogJobDto MapJobToDto(BatchCatalogJob job)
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

    /// <summary>
    /// Copies the item's fields, takes its duration from CalculateDurationMs, and fills the photo
    /// URLs from the dictionaries when the item has a PhotoId.
    /// </summary>
    private static BatchCatalogItemDto MapItemToDto(
        BatchCatalogItem item,
        Dictionary<Guid, string>? photoUrls,
        Dictionary<Guid, string>? thumbnailUrls)
    {
        var dto = new BatchCatalogItemDto
        {
            Id = item.Id,
            BatchCatalogJobId = item.BatchCatalogJobId,
            PhotoId = item.PhotoId,
            Status = item.Status,
            SequenceNumber = item.SequenceNumber,
            OriginalFileName = item.OriginalFileName,
            FileSizeBytes = item.FileSizeBytes,
            AiConfidence = item.AiConfidence,
            DetectedManufacturer = item.DetectedManufacturer,
            DetectedModelNumber = item.DetectedModelNumber,
            DetectedRoadName = item.DetectedRoadName,
            DetectedRoadNumber = item.DetectedRoadNumber,
            DetectedType = item.DetectedType,
            DetectedScale = item.DetectedScale,
            DraftAssetId = item.DraftAssetId,
            UploadedAt = item.UploadedAt,
            AnalysisStartedAt = item.AnalysisStartedAt,
            AnalysisCompletedAt = item.AnalysisCompletedAt,
            ProcessingDurationMs = item.CalculateDurationMs(),
            ErrorMessage = item.ErrorMessage,
            RetryCount = item.RetryCount,
            FrameNumber = item.FrameNumber,
            VideoTimestampSeconds = item.VideoTimestampSeconds,
            HasDuplicates = item.HasDuplicates,
            ParentBatchItemId = item.ParentBatchItemId,
            PotentialDuplicateOfId = item.PotentialDuplicateOfId,
            DuplicateMatchConfidence = item.DuplicateMatchConfidence,
        };

        // Add photo URLs if available
        if (item.PhotoId.HasValue)
        {
            // The full photo URL also serves as the thumbnail, so a photo with only a StorageUrl
            // still shows an image.
            if (photoUrls != null && photoUrls.TryGetValue(item.PhotoId.Value, out var url))
            {
                dto.PhotoUrl = url;
                dto.ThumbnailUrl = url; // Fallback
            }

            // A real thumbnail replaces that fallback. A photo with both URLs ends up with its
            // ThumbnailUrl, while one with only a StorageUrl keeps that URL in both fields.
            if (thumbnailUrls != null && thumbnailUrls.TryGetValue(item.PhotoId.Value, out var thumbUrl))
            {
                dto.ThumbnailUrl = thumbUrl;
            }
        }

        return dto;
    }
}
