using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Cleanup;

/// <summary>
/// Command to cleanup orphaned photo files in storage (files without corresponding database records)
/// </summary>
public class CleanupOrphanedFilesCommand : ICommand<CleanupOrphanedFilesResult>
{
    /// <summary>
    /// Path prefix to search for orphaned files (e.g., "photos/")
    /// </summary>
    public string PathPrefix { get; set; } = "photos/";
}

/// <summary>
/// Result of the cleanup operation
/// </summary>
public class CleanupOrphanedFilesResult
{
    /// <summary>
    /// Success stays true when individual file deletions fail; only a failure listing URLs or
    /// storage files sets it false.
    /// </summary>
    public bool Success { get; set; }
    public int FilesDeleted { get; set; }
    public int FilesWithErrors { get; set; }
    public string? ErrorMessage { get; set; }
    public List<string> DeletedFiles { get; set; } = new();
}

/// <summary>
/// Handler for cleaning up orphaned storage files
/// </summary>
public class CleanupOrphanedFilesCommandHandler : ICommandHandler<CleanupOrphanedFilesCommand, CleanupOrphanedFilesResult>
{
    private readonly IApplicationDbContext _context;
    private readonly IStorageService _storageService;
    private readonly ILogger<CleanupOrphanedFilesCommandHandler> _logger;

    public CleanupOrphanedFilesCommandHandler(
        IApplicationDbContext context,
        IStorageService storageService,
        ILogger<CleanupOrphanedFilesCommandHandler> logger)
    {
        _context = context;
        _storageService = storageService;
        _logger = logger;
    }

    /// <summary>
    /// Nothing is written to the database here; only storage objects under PathPrefix are removed,
    /// and a photo record with no file is left alone.
    /// </summary>
    public async Task<CleanupOrphanedFilesResult> HandleAsync(CleanupOrphanedFilesCommand command, CancellationToken cancellationToken = default)
    {
        var result = new CleanupOrphanedFilesResult { Success = true };

        try
        {
            // Soft-deleted photos are included on purpose so their files are kept until
            // CleanupDeletedPhotosCommand removes the record and file together.
            _logger.LogInformation("Starting cleanup of orphaned storage files in path: {Path}", command.PathPrefix);

            // Step 1: Get all photo StorageUrls from database
            var photoUrls = await _context.Photos
                .IgnoreQueryFilters() // Include soft-deleted photos
                .Where(p => !string.IsNullOrEmpty(p.StorageUrl))
                .Select(p => p.StorageUrl)
                .ToListAsync(cancellationToken);

            // Create HashSet for fast lookup
            var photoUrlSet = new HashSet<string>(photoUrls, StringComparer.OrdinalIgnoreCase);

            // Matching is case-insensitive, so a stored URL differing from a listed file only by
            // case still protects that file.
            _logger.LogInformation("Found {Count} photo URLs in database", photoUrlSet.Count);

            // Step 2: List all files in storage
            var storageFiles = await _storageService.ListFilesAsync(command.PathPrefix, cancellationToken);

            // storageFiles is enumerated again by this Count() and by the Where below.
            _logger.LogInformation("Found {Count} files in storage under {Path}",
                storageFiles.Count(), command.PathPrefix);

            // Step 3: Find orphaned files (in storage but not in database)
            var orphanedFiles = storageFiles.Where(file => !photoUrlSet.Contains(file)).ToList();

            // A file is treated as orphaned only when the listed name exactly matches no stored
            // StorageUrl; if listing returns names in another form than StorageUrl, every file
            // under the prefix would be deleted.
            _logger.LogInformation("Found {Count} orphaned files to delete", orphanedFiles.Count);

            // Step 4: Delete orphaned files
            foreach (var file in orphanedFiles)
            {
                // One failed delete is counted and logged and does not stop the remaining files.
                try
                {
                    await _storageService.DeleteFileAsync(file, cancellationToken);
                    result.DeletedFiles.Add(file);

                    _logger.LogDebug("Deleted orphaned file: {File}", file);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error deleting orphaned file: {File}", file);
                    result.FilesWithErrors++;
                }
            }

            result.FilesDeleted = result.DeletedFiles.Count;

            _logger.LogInformation(
                "Cleanup completed: {Deleted} files deleted, {Errors} errors",
                result.FilesDeleted,
                result.FilesWithErrors);

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error cleaning up orphaned files");
            result.Success = false;
            result.ErrorMessage = ex.Message;
            return result;
        }
    }
}
