/*
 * Lists the live photos attached to one entity within the current tenant, ordered for display.
 * They come back as DTOs with EXIF camera fields extracted and storage links swapped for API proxy
 * paths. Without a current tenant it returns an empty sequence and sends no query. Each photo gets
 * the same in-memory post-processing as in the single-photo query. Any failure is logged with the
 * entity type and id and then rethrown.
 */
using NorraTia.SharedKernel;
using NorraTia.Application.DTOs.Photos;
using NorraTia.Application.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Queries.Photos;

/// <summary>
/// EntityId and EntityType must both match; EntityType defaults to an empty string, which only
/// matches photos stored with an empty type.
/// </summary>
public record GetPhotosByEntityQuery : IQuery<IEnumerable<PhotoDto>>
{
    public Guid EntityId { get; init; }
    public string EntityType { get; init; } = string.Empty;
}

public class GetPhotosByEntityQueryHandler : IQueryHandler<GetPhotosByEntityQuery, IEnumerable<PhotoDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetPhotosByEntityQueryHandler> _logger;

    public GetPhotosByEntityQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<GetPhotosByEntityQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<IEnumerable<PhotoDto>> HandleAsync(GetPhotosByEntityQuery request, CancellationToken cancellationToken = default)
    {
        // The tenant id gates the whole query, and the filter below then drops rows of other
        // organizations by OrganizationId.
        var tenantId = _tenantService.CurrentTenantId;
        if (tenantId == null)
            return Enumerable.Empty<PhotoDto>();

        try
        {
            // Rows with a DeletedAt value are excluded. DisplayOrder sorts first and CreatedAt
            // breaks ties, so two photos that both have DisplayOrder 0 come out oldest first.
            var photos = await _context.Photos
                .AsNoTracking()
                .Include(p => p.UploadedBy)
                .Where(p => p.EntityId == request.EntityId 
                         && p.EntityType == request.EntityType
                         && p.OrganizationId == tenantId.Value
                         && p.DeletedAt == null)
                .OrderBy(p => p.DisplayOrder)
                .ThenBy(p => p.CreatedAt)
                .Select(p => new PhotoDto
                {
                    Id = p.Id,
                    OrganizationId = p.OrganizationId,
                    EntityId = p.EntityId,
                    EntityType = p.EntityType,
                    StorageUrl = p.StorageUrl,
                    ThumbnailUrl = p.ThumbnailUrl,
                    CdnUrl = p.StorageUrl,
                    FileName = p.FileName,
                    ContentType = p.ContentType,
                    FileSize = p.FileSize,
                    Position = p.Position,
                    DisplayOrder = p.DisplayOrder,
                    Caption = p.Caption,
                    IsPrimary = p.IsPrimary,
                    Metadata = p.Metadata,
                    UploadedById = p.UploadedById,
                    UploadedByName = p.UploadedBy != null
                        ? p.UploadedBy.DisplayName ?? p.UploadedBy.Email ?? string.Empty
                        : string.Empty,
                    VisionStatus = p.VisionStatus,
                    RequiresReview = p.RequiresReview,
                    VisionAnalysisLogId = p.VisionAnalysisLogId,
                    AiAnalysisSummary = p.AnalysisResults,
                    AiConfidence = p.AiConfidence,
                    CreatedAt = p.CreatedAt,
                    UpdatedAt = p.UpdatedAt,
                    AnalysisCompletedAt = p.AnalysisCompletedAt
                })
                .ToListAsync(cancellationToken);


            // Extract EXIF data from metadata if available and return proxy URLs
            foreach (var photo in photos)
            {
                // Camera fields stay unset when there is no metadata or no EXIF dictionary; a
                // present but unconvertible numeric value throws and lands in the catch below.
                if (photo.Metadata?.ExifData != null)
                {
                    var exifData = photo.Metadata.ExifData;
                    if (exifData.TryGetValue("LensModel", out var lensModel))
                        photo.LensModel = lensModel?.ToString();
                    if (exifData.TryGetValue("Aperture", out var aperture) && aperture != null)
                        photo.Aperture = Convert.ToDecimal(aperture);
                    if (exifData.TryGetValue("ShutterSpeed", out var shutterSpeed))
                        photo.ShutterSpeed = shutterSpeed?.ToString();
                    if (exifData.TryGetValue("ISO", out var iso) && iso != null)
                        photo.ISO = Convert.ToInt32(iso);
                    if (exifData.TryGetValue("FocalLength", out var focalLength) && focalLength != null)
                        photo.FocalLength = Convert.ToDecimal(focalLength);
                }

                // Return proxy URLs instead of direct blob storage URLs
                photo.StorageUrl = $"/api/photos/{photo.Id}/view";
                // The proxy paths replace the projected storage and thumbnail URLs for every
                // returned photo, keyed by its id.
                photo.ThumbnailUrl = $"/api/photos/{photo.Id}/thumbnail";
                photo.CdnUrl = photo.StorageUrl;
            }

            // Count is the size of the filtered list, and is zero when the entity has no live
            // photos.
            _logger.LogInformation(
                "Retrieved {Count} photos for {EntityType} {EntityId} (using proxy URLs)",
                photos.Count, request.EntityType, request.EntityId);

            return photos;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, 
                "Error retrieving photos for {EntityType} {EntityId}",
                request.EntityType, 
                request.EntityId);
            // The bare throw keeps the original stack trace; unlike the missing-tenant case, an
            // error is not turned into an empty result.
            throw;
        }
    }
}
