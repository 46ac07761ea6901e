/*
 * Permanently removes photos that have stayed soft-deleted for longer than a retention window. The
 * handler queries photos across global filters whose DeletedAt is older than the cutoff. For each
 * one it deletes the stored file first, then marks the record for removal. A single save at the
 * end commits all removals. Per-photo failures are counted and skipped, while a failure outside
 * the loop marks the whole run unsuccessful and returns whatever the result held so far.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Cleanup;

/// <summary>
/// Command to cleanup photos that have been soft-deleted for more than the retention period
/// </summary>
public class CleanupDeletedPhotosCommand : ICommand<CleanupDeletedPhotosResult>
{
    /// <summary>
    /// Days to retain soft-deleted photos before permanent deletion (default: 30)
    /// </summary>
    public int RetentionDays { get; set; } = 30;
}

/// <summary>
/// Result of the cleanup operation
/// </summary>
public class CleanupDeletedPhotosResult
{
    public bool Success { get; set; }
    public int PhotosDeleted { get; set; }
    public int PhotosWithStorageErrors { get; set; }
    public string? ErrorMessage { get; set; }
    public List<Guid> DeletedPhotoIds { get; set; } = new();
}

/// <summary>
/// Handler for cleaning up old soft-deleted photos
/// </summary>
public class CleanupDeletedPhotosCommandHandler : ICommandHandler<CleanupDeletedPhotosCommand, CleanupDeletedPhotosResult>
{
    private readonly IApplicationDbContext _context;
    private readonly IStorageService _storageService;
    private readonly ILogger<CleanupDeletedPhotosCommandHandler> _logger;

    public CleanupDeletedPhotosCommandHandler(
        IApplicationDbContext context,
        IStorageService storageService,
        ILogger<CleanupDeletedPhotosCommandHandler> logger)
    {
        _context = context;
        _storageService = storageService;
        _logger = logger;
    }

    public async Task<CleanupDeletedPhotosResult> HandleAsync(CleanupDeletedPhotosCommand command, CancellationToken cancellationToken = default)
    {
        // Success starts true and is flipped only by the outer catch. Per-photo errors leave it
        // true and show up in PhotosWithStorageErrors instead.
        var result = new CleanupDeletedPhotosResult { Success = true };

        try
        {
            // With the default 30 days, a run at noon sets the cutoff to noon 30 days earlier. A
            // photo deleted 31 days ago qualifies, one deleted 29 days ago does not, and the
            // comparison is strictly less-than. A RetentionDays of 0 or less puts the cutoff at or
            // after now, so every soft-deleted photo qualifies.
            _logger.LogInformation("Starting cleanup of soft-deleted photos (retention: {Days} days)", command.RetentionDays);

            // Calculate cutoff date
            var cutoffDate = DateTime.UtcNow.AddDays(-command.RetentionDays);

            // Find photos that are soft-deleted and older than retention period
            var photosToDelete = await _context.Photos
                .IgnoreQueryFilters() // Must ignore soft delete filter to find deleted photos
                .Where(p => p.DeletedAt != null && p.DeletedAt < cutoffDate)
                .ToListAsync(cancellationToken);

            _logger.LogInformation("Found {Count} photos to permanently delete", photosToDelete.Count);

            // All matching photos are loaded into memory at once and processed one by one in a
            // single tracking context.
            foreach (var photo in photosToDelete)
            {
                try
                {
                    // Delete file from storage
                    if (!string.IsNullOrEmpty(photo.StorageUrl))
                    {
                        // The file goes before the record. If the storage call throws, Remove
                        // below is skipped, so the row stays soft-deleted and matches again on the
                        // next run. A photo with an empty StorageUrl is only removed from the
                        // database.
                        await _storageService.DeleteFileAsync(photo.StorageUrl, cancellationToken);
                        _logger.LogDebug("Deleted photo {PhotoId} from storage: {Url}",
                            photo.Id, photo.StorageUrl);
                    }

                    // Hard delete the photo record
                    _context.Photos.Remove(photo);
                    result.DeletedPhotoIds.Add(photo.Id);

                    _logger.LogInformation("Permanently deleted photo {PhotoId} (Org: {OrgId})",
                        photo.Id, photo.OrganizationId);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error deleting photo {PhotoId}", photo.Id);
                    // This counts any exception raised inside the per-photo block, not only
                    // storage failures. Such a photo is left out of DeletedPhotoIds.
                    result.PhotosWithStorageErrors++;
                }
            }

            // Save changes
            await _context.SaveChangesAsync(cancellationToken);

            // The count is taken after the save, from the ids queued for removal. If the save
            // throws, the outer catch returns Success false, while DeletedPhotoIds still lists
            // photos whose files were already deleted from storage.
            result.PhotosDeleted = result.DeletedPhotoIds.Count;

            _logger.LogInformation(
                "Cleanup completed: {Deleted} photos deleted, {Errors} errors",
                result.PhotosDeleted,
                result.PhotosWithStorageErrors);

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error cleaning up deleted photos");
            // Counts are left as they stood when the exception occurred. PhotosDeleted stays 0
            // when the save is what failed.
            result.Success = false;
            result.ErrorMessage = ex.Message;
            return result;
        }
    }
}
