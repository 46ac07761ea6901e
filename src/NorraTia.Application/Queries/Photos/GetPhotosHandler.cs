/*
 * Returns one page of photos matching a GetPhotosQuery. It starts from an untracked query over the
 * Photos set and adds each optional filter only when its value is supplied. It counts the filtered
 * rows, then sorts, pages and projects them in a second database call. Both calls use the same
 * filtered query, so TotalCount and TotalPages describe the whole match, not just the returned
 * page.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.Application.DTOs.Photos;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Queries.Photos;

/// <summary>
/// Handler for GetPhotosQuery
/// </summary>
public class GetPhotosHandler : IQueryHandler<GetPhotosQuery, PagedResultDto<PhotoDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetPhotosHandler> _logger;

    public GetPhotosHandler(
        IApplicationDbContext context,
        ILogger<GetPhotosHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<PagedResultDto<PhotoDto>> HandleAsync(
        GetPhotosQuery query,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation(
            "Getting photos with search term: {SearchTerm}, page: {PageNumber}, size: {PageSize}",
            query.SearchTerm,
            query.PageNumber,
            query.PageSize);

        // AsNoTracking keeps the context from tracking these rows, since they are only read and
        // projected into DTOs.
        var photos = _context.Photos
            .AsNoTracking()
            .AsQueryable();

        // Apply search filter
        if (!string.IsNullOrWhiteSpace(query.SearchTerm))
        {
            // Lowercasing both the term and each column makes the substring match ignore case. A
            // photo matches if the term appears in its file name, its non-null caption or its
            // entity type.
            var searchTerm = query.SearchTerm.ToLower();
            photos = photos.Where(p =>
                p.FileName.ToLower().Contains(searchTerm) ||
                (p.Caption != null && p.Caption.ToLower().Contains(searchTerm)) ||
                p.EntityType.ToLower().Contains(searchTerm));
        }

        // Apply position filter
        if (query.Position.HasValue)
        {
            // Captured query values are passed into the database query as parameters, so each
            // filter narrows the same SQL statement rather than filtering in memory.
            photos = photos.Where(p => p.Position == query.Position.Value);
        }

        // Apply entity type filter
        if (!string.IsNullOrWhiteSpace(query.EntityType))
        {
            // Entity type is compared with plain equality, without the lowercasing the search term
            // uses.
            photos = photos.Where(p => p.EntityType == query.EntityType);
        }

        // Apply date range filters
        if (query.FromDate.HasValue)
        {
            // FromDate is an inclusive lower bound on CreatedAt.
            photos = photos.Where(p => p.CreatedAt >= query.FromDate.Value);
        }

        if (query.ToDate.HasValue)
        {
            // If ToDate is midnight of day D, the bound becomes midnight of D+1 with a strict
            // less-than, so any time on D is included. If ToDate already carries a time of day,
            // the cutoff moves a full day past that time.
            var toDate = query.ToDate.Value.AddDays(1); // Include entire day
            photos = photos.Where(p => p.CreatedAt < toDate);
        }

        // Apply file size filters
        if (query.MinFileSize.HasValue)
        {
            // Both file size bounds are inclusive, so equal min and max select one exact size.
            photos = photos.Where(p => p.FileSize >= query.MinFileSize.Value);
        }

        if (query.MaxFileSize.HasValue)
        {
            photos = photos.Where(p => p.FileSize <= query.MaxFileSize.Value);
        }

        // Apply vision filter
        photos = query.VisionFilter switch
        {
            PhotoVisionFilter.Analyzed => photos.Where(p => p.AnalysisCompletedAt != null && !p.RequiresReview),
            PhotoVisionFilter.Pending => photos.Where(p => p.AnalysisCompletedAt == null || p.VisionStatus == VisionProcessingStatus.NotEvaluated),
            PhotoVisionFilter.RequiresReview => photos.Where(p => p.RequiresReview),
            _ => photos
        };

        // Get total count before pagination
        var totalCount = await photos.CountAsync(cancellationToken);

        // Apply sorting
        var sortedPhotos = query.Sort?.ToLowerInvariant() switch
        {
            "oldest" => photos.OrderBy(p => p.CreatedAt).ThenBy(p => p.DisplayOrder),
            "name" => photos.OrderBy(p => p.FileName).ThenByDescending(p => p.CreatedAt),
            "size" => photos.OrderByDescending(p => p.FileSize).ThenByDescending(p => p.CreatedAt),
            _ => photos.OrderByDescending(p => p.CreatedAt).ThenBy(p => p.DisplayOrder) // Default: newest first
        };

        // Sorting comes before Skip so pages are stable, and each sort has a tie-breaker. For
        // example, page 3 with size 20 skips 40 rows and takes up to 20. Projecting inside the
        // query fetches only the mapped columns plus the uploader's name, and a missing uploader
        // becomes "Unknown".
        var pagedPhotos = await sortedPhotos
            .Skip((query.PageNumber - 1) * query.PageSize)
            .Take(query.PageSize)
            .Select(p => new PhotoDto
            {
                Id = p.Id,
                OrganizationId = p.OrganizationId,
                EntityId = p.EntityId,
                EntityType = p.EntityType,
                StorageUrl = p.StorageUrl,
                ThumbnailUrl = p.ThumbnailUrl,
                FileName = p.FileName,
                ContentType = p.ContentType,
                FileSize = p.FileSize,
                Position = p.Position,
                DisplayOrder = p.DisplayOrder,
                Caption = p.Caption,
                Metadata = p.Metadata,
                IsPrimary = p.IsPrimary,
                UploadedById = p.UploadedById,
                // UploadedByName will be populated by navigation property
                UploadedByName = p.UploadedBy != null
                    ? p.UploadedBy.FirstName + " " + p.UploadedBy.LastName
                    : "Unknown",
                // Vision Analysis Fields
                VisionStatus = p.VisionStatus,
                RequiresReview = p.RequiresReview,
                VisionAnalysisLogId = p.VisionAnalysisLogId,
                // Audit Fields
                CreatedAt = p.CreatedAt,
                UpdatedAt = p.UpdatedAt,
                AnalysisCompletedAt = p.AnalysisCompletedAt
            })
            .ToListAsync(cancellationToken);

        // Rounds up so a partial last page counts: 45 matches at size 20 gives 2.25, so 3 pages.
        var totalPages = (int)Math.Ceiling((double)totalCount / query.PageSize);

        _logger.LogInformation(
            "Found {PhotoCount} photos (page {PageNumber} of {TotalPages})",
            pagedPhotos.Count,
            query.PageNumber,
            totalPages);

        // CurrentPage echoes the requested page even when it lies past the last page, in which
        // case Items is empty.
        return new PagedResultDto<PhotoDto>
        {
            Items = pagedPhotos,
            TotalCount = totalCount,
            TotalPages = totalPages,
            CurrentPage = query.PageNumber,
            PageSize = query.PageSize
        };
    }
}
