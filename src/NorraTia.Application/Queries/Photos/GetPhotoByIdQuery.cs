/*
 * Loads one photo by id as a read-only projection into PhotoDto, then changes that DTO in memory.
 * Camera fields are lifted out of the metadata's EXIF dictionary, and the storage links are
 * replaced with API proxy paths. A missing photo is logged as a warning and gives the caller null.
 * Nothing is caught here, so a database error or an EXIF value that cannot be converted reaches
 * the caller.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Photos;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Photos;

public record GetPhotoByIdQuery(Guid Id) : IQuery<PhotoDto>;

public class GetPhotoByIdQueryHandler : IQueryHandler<GetPhotoByIdQuery, PhotoDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetPhotoByIdQueryHandler> _logger;

    public GetPhotoByIdQueryHandler(
        IApplicationDbContext context,
        ILogger<GetPhotoByIdQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<PhotoDto> HandleAsync(GetPhotoByIdQuery query, CancellationToken cancellationToken)
    {
        _logger.LogDebug("Fetching photo {PhotoId}", query.Id);

        // AsNoTracking with a Select projection returns detached DTOs, so the later edits to the
        // DTO never reach the database. UploadedByName falls back from DisplayName to Email to an
        // empty string, and is empty when no uploader is linked.
        var photo = await _context.Photos
            .AsNoTracking()
            .Where(p => p.Id == query.Id)
            .Select(p => new PhotoDto
            {
                Id = p.Id,
                OrganizationId = p.OrganizationId,
                EntityId = p.EntityId,
                EntityType = p.EntityType,
                FileName = p.FileName,
                StorageUrl = p.StorageUrl,
                ThumbnailUrl = p.ThumbnailUrl,
                CdnUrl = p.StorageUrl,
                ContentType = p.ContentType,
                FileSize = p.FileSize,
                Position = p.Position,
                DisplayOrder = p.DisplayOrder,
                Caption = p.Caption,
                IsPrimary = p.IsPrimary,
                Metadata = p.Metadata,
                UploadedById = p.UploadedById,
                UploadedByName = p.UploadedBy != null ? p.UploadedBy.DisplayName ?? p.UploadedBy.Email ?? string.Empty : string.Empty,
                VisionStatus = p.VisionStatus,
                RequiresReview = p.RequiresReview,
                VisionAnalysisLogId = p.VisionAnalysisLogId,
                AiAnalysisSummary = p.AnalysisResults,
                AiConfidence = p.AiConfidence,
                CreatedAt = p.CreatedAt,
                UpdatedAt = p.UpdatedAt,
                AnalysisCompletedAt = p.AnalysisCompletedAt
            })
            .FirstOrDefaultAsync(cancellationToken);

        if (photo == null)
        {
            _logger.LogWarning("Photo {PhotoId} not found", query.Id);
            // The null-forgiving operator only silences the nullable warning; the value returned
            // is null.
            return photo!;
        }

        // Extract EXIF data from metadata if available
        if (photo.Metadata?.ExifData != null)
        {
            var exifData = photo.Metadata.ExifData;
            if (exifData.TryGetValue("LensModel", out var lensModel))
                photo.LensModel = lensModel?.ToString();
            // Aperture, ISO and FocalLength are converted only when present and non-null; a value
            // Convert cannot handle, such as non-numeric text, throws.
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
        // Each path is built from the photo id, as /api/photos/{id}/thumbnail, so the projected
        // storage and thumbnail URLs are not returned.
        photo.ThumbnailUrl = $"/api/photos/{photo.Id}/thumbnail";
        // CdnUrl mirrors the proxy view path, not the stored URL it was first projected from.
        photo.CdnUrl = photo.StorageUrl;

        return photo;
    }
}
