/*
 * Handles photos attached to other entities. Upload stores the original file, and then a
 * best-effort square PNG thumbnail, in tenant-scoped storage under separate folders. It then
 * records a Photo row with Pending vision status and maps it to a DTO. Delete removes both blobs,
 * on a best-effort basis, before calling the entity's Delete and saving. The query lists an
 * entity's photos that have no DeletedAt, primary photo first. Upload needs a tenant on the
 * context and an authenticated user. The thumbnail helper relies on that tenant check having
 * already run.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Photos;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using SkiaSharp;

namespace NorraTia.Infrastructure.Services;

public class PhotoService : IPhotoService
{
    private readonly IApplicationDbContext _context;
    private readonly IStorageService _storage;
    private readonly ICurrentUserService _currentUser;
    private readonly ILogger<PhotoService> _logger;

    public PhotoService(
        IApplicationDbContext context,
        IStorageService storage,
        ICurrentUserService currentUser,
        ILogger<PhotoService> logger)
    {
        _context     = context;
        _storage     = storage;
        _currentUser = currentUser;
        _logger      = logger;
    }

    // ── Upload ───────────────────────────────────────────────────────────────
    public async Task<PhotoDto> UploadAsync(UploadPhotoDto dto, CancellationToken ct = default)
    {
        // Checked first because storage paths and the entity's organization both come from this
        // tenant id.
        if (_context.CurrentTenantId == null)
            throw new InvalidOperationException("Current tenant is not set in context");

        // Guid.Empty stands for an anonymous caller here, and the check runs before anything is
        // written to storage.
        var userId = _currentUser.GetUserId();
        if (userId == Guid.Empty)
            throw new InvalidOperationException("User not authenticated");

        // The original bytes go to the "photos" folder. The returned URL becomes StorageUrl.
        await using var originalStream = new MemoryStream(dto.FileData);

        // 1. Upload original
        var originalUrl = await _storage.UploadPhotoAsync(
            originalStream,
            dto.FileName,
            dto.ContentType,
            _context.CurrentTenantId.Value,
            "photos");

        // 2. Upload thumbnail
        string? thumbUrl = null;
        // Thumbnail failure is not fatal. On exception, or when the helper returns null, the photo
        // is saved with no ThumbnailUrl.
        try
        {
            thumbUrl = await GenerateAndUploadThumbnailAsync(dto);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Thumbnail generation failed for {FileName}", dto.FileName);
        }

        // 3. Create Photo entity via factory
        var photo = Photo.Create(
            organizationId:       _context.CurrentTenantId.Value,
            entityId:             dto.EntityId,
            entityType:           dto.EntityType,
            storageUrl:           originalUrl,
            fileName:             dto.FileName,
            contentType:          dto.ContentType,
            fileSize:             dto.FileData.Length,
            position:             dto.Position,
            uploadedById:         userId,
            displayOrder:         dto.DisplayOrder,
            visionStatus:         VisionProcessingStatus.Pending,
            requiresReview:       false,
            uploadSource:         dto.UploadSource);

        // Caption is not a factory argument, so it is applied afterwards through UpdateDetails
        // with the same position and order.
        if (!string.IsNullOrWhiteSpace(dto.Caption))
            photo.UpdateDetails(dto.Position, dto.DisplayOrder, dto.Caption);
        if (!string.IsNullOrEmpty(thumbUrl))
            photo.SetThumbnailUrl(thumbUrl);

        // Both blobs are already uploaded when this save runs.
        _context.Photos.Add(photo);
        await _context.SaveChangesAsync(ct);

        return new PhotoDto
        {
            Id = photo.Id,
            OrganizationId = photo.OrganizationId,
            EntityId = photo.EntityId,
            EntityType = photo.EntityType,
            StorageUrl = photo.StorageUrl,
            ThumbnailUrl = photo.ThumbnailUrl,
            FileName = photo.FileName,
            ContentType = photo.ContentType,
            FileSize = photo.FileSize,
            Position = photo.Position,
            DisplayOrder = photo.DisplayOrder,
            Caption = photo.Caption,
            Metadata = photo.Metadata,
            IsPrimary = photo.IsPrimary,
            UploadedById = photo.UploadedById,
            UploadedByName = _currentUser.DisplayName,
            VisionStatus = photo.VisionStatus,
            RequiresReview = photo.RequiresReview,
            VisionAnalysisLogId = photo.VisionAnalysisLogId,
            CreatedAt = photo.CreatedAt,
            UpdatedAt = photo.UpdatedAt,
            AnalysisCompletedAt = photo.AnalysisCompletedAt
        };
    }

    // ── Delete ───────────────────────────────────────────────────────────────
    public async Task<bool> DeleteAsync(Guid photoId, CancellationToken ct = default)
    {
        // No DeletedAt filter is applied here, so any row with this id is found. A missing row
        // returns false without touching storage.
        var photo = await _context.Photos.FirstOrDefaultAsync(p => p.Id == photoId, ct);
        if (photo is null) return false;

        // Delete original blob
        try { await _storage.DeletePhotoAsync(photo.StorageUrl); }
        catch (Exception ex) { _logger.LogWarning(ex, "Failed to delete photo blob: {Url}", photo.StorageUrl); }

        // Delete thumbnail blob
        if (!string.IsNullOrEmpty(photo.ThumbnailUrl))
        {
            // Each blob deletion is caught on its own, so a storage error is logged and the
            // database change still happens.
            try { await _storage.DeletePhotoAsync(photo.ThumbnailUrl); }
            catch (Exception ex) { _logger.LogWarning(ex, "Failed to delete thumbnail blob: {Url}", photo.ThumbnailUrl); }
        }

        photo.Delete();
        await _context.SaveChangesAsync(ct);
        return true;
    }

    // ── Query ─────────────────────────────────────────────────────────────────
    public async Task<IReadOnlyList<PhotoListDto>> GetForEntityAsync(
        Guid entityId, string entityType, CancellationToken ct = default)
    {
        // Ordering puts the primary photo first, then lower DisplayOrder, then newer CreatedAt.
        // For example, non-primary photos at orders 1, 1 and 2 list the newer order-1 photo before
        // the older one.
        return await _context.Photos
            .Where(p => p.EntityId == entityId && p.EntityType == entityType
                     && p.DeletedAt == null)
            .OrderByDescending(p => p.IsPrimary)
            .ThenBy(p => p.DisplayOrder)
            .ThenByDescending(p => p.CreatedAt)
            .Select(p => new PhotoListDto
            {
                Id              = p.Id,
                StorageUrl      = p.StorageUrl,
                ThumbnailUrl    = p.ThumbnailUrl,
                FileName        = p.FileName,
                Position        = p.Position,
                IsPrimary       = p.IsPrimary,
                CreatedAt       = p.CreatedAt,
                VisionStatus    = p.VisionStatus,
                RequiresReview  = p.RequiresReview
            })
            .ToListAsync(ct);
    }

    // ── Helpers ───────────────────────────────────────────────────────────────
    private static string AppendSuffix(string fileName, string suffix)
    {
        // For example, "house.jpg" with "-sm" becomes "house-sm.jpg". Any directory part of the
        // input is dropped.
        var ext = Path.GetExtension(fileName);
        return Path.GetFileNameWithoutExtension(fileName) + suffix + ext;
    }

    /// <summary>
    /// Returns null when the bytes cannot be decoded as an image. UploadAsync treats null as having
    /// no thumbnail.
    /// </summary>
    private async Task<string> GenerateAndUploadThumbnailAsync(UploadPhotoDto dto)
    {
        await using var streamIn = new MemoryStream(dto.FileData);
        using var skStream = new SKManagedStream(streamIn);
        using var codec = SKCodec.Create(skStream);
        if (codec is null) return null!;

        _ = codec.Info;

        using var original = SKBitmap.Decode(codec);
        if (original is null) return null!;

        // Center-crop to square
        var minDim     = Math.Min(original.Width, original.Height);
        // The crop takes the largest centered square. For 4000x3000, minDim is 3000, cropX is 500
        // and cropY is 0, giving the rectangle 500,0 to 3500,3000.
        var cropX      = (original.Width  - minDim) / 2;
        var cropY      = (original.Height - minDim) / 2;
        var cropRect   = new SKRectI(cropX, cropY, cropX + minDim, cropY + minDim);

        // 256x256 thumbnail
        using var thumb = new SKBitmap(256, 256, original.ColorType, original.AlphaType);
        // Drawing the square crop into 256x256 scales it evenly. Clearing to transparent first
        // covers any pixels the draw leaves unfilled.
        using (var canvas = new SKCanvas(thumb))
        {
            canvas.Clear(SKColors.Transparent);
            var destRect = new SKRect(0, 0, 256, 256);
            using var paint = new SKPaint { IsAntialias = true };
            canvas.DrawBitmap(original, cropRect, destRect, paint);
        }
        using var image = SKImage.FromBitmap(thumb);
        using var data  = image.Encode(SKEncodedImageFormat.Png, 90);

        await using var thumbStream = new MemoryStream();
        data.SaveTo(thumbStream);
        // The stream is rewound so the upload reads the PNG from its first byte.
        thumbStream.Position = 0;

        // The thumbnail keeps the original name and extension plus "-sm", but is uploaded as
        // image/png into the "thumbnails" folder.
        var thumbFileName = AppendSuffix(dto.FileName, "-sm");
        return await _storage.UploadPhotoAsync(
            thumbStream,
            thumbFileName,
            "image/png",
            _context.CurrentTenantId!.Value,
            "thumbnails");
    }
}
