using Microsoft.Extensions.Logging;
using NorraTia.Application.Commands.PhotoImport;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;
using NorraTia.SharedKernel;
using System.IO;

namespace NorraTia.Infrastructure.Handlers.PhotoImport;

/// <summary>
/// Handler for importing inventory from scanned photos.
/// Creates RollingStock records and uploads photos with deduplication.
/// </summary>
public class ImportInventoryCommandHandler : ICommandHandler<ImportInventoryCommand, ImportInventoryResult>
{
    private readonly TenantDbContext _dbContext;
    private readonly IPhotoStorageService _photoStorage;
    private readonly ILogger<ImportInventoryCommandHandler> _logger;

    public ImportInventoryCommandHandler(
        TenantDbContext dbContext,
        IPhotoStorageService photoStorage,
        ILogger<ImportInventoryCommandHandler> logger)
    {
        _dbContext = dbContext;
        _photoStorage = photoStorage;
        _logger = logger;
    }

    public async Task<ImportInventoryResult> HandleAsync(ImportInventoryCommand command, CancellationToken cancellationToken)
    {
        var errors = new List<string>();
        var importedCount = 0;
        var skippedCount = 0;
        // Holds the perceptual hash of each imported photo. Only items in this command are
        // compared; records saved earlier are never checked.
        var processedHashes = new HashSet<string>();

        try
        {
            foreach (var photo in command.Photos)
            {
                try
                {
                    // Check for duplicate based on perceptual hash within same import
                    if (!string.IsNullOrEmpty(photo.PerceptualHash) && processedHashes.Contains(photo.PerceptualHash))
                    {
                        _logger.LogDebug("Skipping duplicate photo {FileName} (hash: {Hash})", photo.FileName, photo.PerceptualHash);
                        skippedCount++;
                        continue;
                    }

                    // Decode and upload photo
                    var photoBytes = Convert.FromBase64String(photo.Base64Data);
                    // The upload happens before any database row exists. If a later step throws,
                    // or SaveChangesAsync fails, the stored file remains with no record pointing
                    // to it.
                    var photoUrl = await _photoStorage.UploadPhotoFromBytesAsync(
                        photoBytes,
                        photo.FileName,
                        command.OrganizationId,
                        "inventory",
                        cancellationToken);

                    // Create RollingStock record
                    var equipment = RollingStock.Create(
                        organizationId: command.OrganizationId,
                        reportingMark: photo.DetectedReportingMark ?? string.Empty,
                        roadName: photo.DetectedReportingMark ?? "Unknown",
                        type: RollingStockType.Unknown,
                        scale: photo.DetectedScale ?? "HO",
                        roadNumber: photo.DetectedRoadNumber);

                    _dbContext.RollingStocks.Add(equipment);

                    // Create Photo record
                    var photoRecord = Photo.Create(
                        organizationId: command.OrganizationId,
                        entityId: equipment.Id,
                        entityType: "RollingStock",
                        storageUrl: photoUrl,
                        fileName: photo.FileName,
                        contentType: GetContentType(photo.FileName),
                        fileSize: photoBytes.Length,
                        position: PhotoPosition.Unknown,
                        uploadedById: command.UserId,
                        uploadSource: PhotoUploadSource.Import);
                    photoRecord.SetPrimary(false);

                    // Generate thumbnail URL
                    var thumbnailUrl = _photoStorage.GetThumbnailUrl(photoUrl, 200, 200);
                    photoRecord.SetThumbnailUrl(thumbnailUrl);

                    _dbContext.Photos.Add(photoRecord);

                    // Track hash for duplicate prevention within batch
                    if (!string.IsNullOrEmpty(photo.PerceptualHash))
                    {
                        processedHashes.Add(photo.PerceptualHash);
                    }

                    importedCount++;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to import photo {FileName}", photo.FileName);
                    errors.Add($"{photo.FileName}: {ex.Message}");
                }
            }

            // A single save covers every record added in the loop. If it throws, the outer catch
            // reports the whole import as failed, even though the photos were already uploaded.
            await _dbContext.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Import complete for org {OrgId}: {Imported} imported, {Skipped} skipped, {Errors} errors",
                command.OrganizationId,
                importedCount,
                skippedCount,
                errors.Count);

            return new ImportInventoryResult
            {
                Success = true,
                ImportedCount = importedCount,
                SkippedCount = skippedCount,
                Errors = errors
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to import inventory for org {OrgId}", command.OrganizationId);
            return ImportInventoryResult.Failed(ex.Message);
        }
    }

    private static string BuildEquipmentName(PhotoImportItem photo)
    {
        var parts = new List<string>();

        if (!string.IsNullOrEmpty(photo.DetectedReportingMark))
            parts.Add(photo.DetectedReportingMark);
        
        if (!string.IsNullOrEmpty(photo.DetectedRoadNumber))
            parts.Add(photo.DetectedRoadNumber);

        return parts.Count > 0 
            ? string.Join(" ", parts) 
            : Path.GetFileNameWithoutExtension(photo.FileName);
    }

    /// <summary>
    /// Matching ignores case, so ".JPG" maps to image/jpeg. An unknown or missing extension falls
    /// back to application/octet-stream.
    /// </summary>
    private static string GetContentType(string fileName)
    {
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        return ext switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".heic" => "image/heic",
            _ => "application/octet-stream"
        };
    }
}
