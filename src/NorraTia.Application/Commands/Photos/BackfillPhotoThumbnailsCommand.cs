/*
 * Finds photos that have a storage URL but no thumbnail, optionally limited to one organization,
 * and generates thumbnails for the oldest of them in one batch. Each photo is handled on its own:
 * a failed or empty generation is counted and logged, and the loop moves on. Successful URLs are
 * set on the loaded entities and written by a single SaveChangesAsync after the loop. Any
 * exception outside the per-photo handling, including one from the count, the query or the save,
 * is returned as a failed result with its message instead of being thrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Photos;

/// <summary>
/// Command to backfill thumbnails for photos that don't have thumbnail URLs.
/// </summary>
public record BackfillPhotoThumbnailsCommand : ICommand<BackfillPhotoThumbnailsResult>
{
    /// <summary>
    /// Optional organization ID to filter by. If not provided, processes all organizations (admin only).
    /// </summary>
    public Guid? OrganizationId { get; init; }

    /// <summary>
    /// Maximum number of photos to process in this batch. Default is 100.
    /// </summary>
    public int BatchSize { get; init; } = 100;
}

public record BackfillPhotoThumbnailsResult
{
    public bool Success { get; init; }
    public int PhotosProcessed { get; init; }
    public int ThumbnailsGenerated { get; init; }
    public int Errors { get; init; }
    /// <summary>
    /// This is the count taken before the batch ran, minus every photo attempted in it, whether or
    /// not the attempt succeeded.
    /// </summary>
    public int RemainingPhotos { get; init; }
    public string? ErrorMessage { get; init; }
}

public class BackfillPhotoThumbnailsCommandHandler : ICommandHandler<BackfillPhotoThumbnailsCommand, BackfillPhotoThumbnailsResult>
{
    private readonly IApplicationDbContext _dbContext;
    private readonly IStorageService _cloudStorage;
    private readonly ILogger<BackfillPhotoThumbnailsCommandHandler> _logger;

    public BackfillPhotoThumbnailsCommandHandler(
        IApplicationDbContext dbContext,
        IStorageService cloudStorage,
        ILogger<BackfillPhotoThumbnailsCommandHandler> logger)
    {
        _dbContext = dbContext;
        _cloudStorage = cloudStorage;
        _logger = logger;
    }

    public async Task<BackfillPhotoThumbnailsResult> HandleAsync(
        BackfillPhotoThumbnailsCommand command, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Null and empty strings both count as missing. Ordering by CreatedAt makes each batch
            // start with the oldest remaining photos.
            var query = _dbContext.Photos
                .Where(p => p.DeletedAt == null && (p.ThumbnailUrl == null || p.ThumbnailUrl == ""))
                .Where(p => p.StorageUrl != null && p.StorageUrl != "")
                .OrderBy(p => p.CreatedAt);

            // Filter by organization if specified
            if (command.OrganizationId.HasValue)
            {
                // Where on an ordered query returns a plain IQueryable, so the cast keeps the
                // variable's declared type.
                query = (IOrderedQueryable<Domain.Entities.Photo>)query.Where(p => p.OrganizationId == command.OrganizationId.Value);
            }

            // The count covers the full filtered set before Take, so it includes photos beyond
            // this batch.
            var totalRemaining = await query.CountAsync(cancellationToken);
            // With a BatchSize of 0 the list is empty, but SaveChangesAsync still runs and the
            // result reports zero processed.
            var photosToProcess = await query
                .Take(command.BatchSize)
                .ToListAsync(cancellationToken);

            _logger.LogInformation(
                "Starting thumbnail backfill: {Count} photos in batch, {Remaining} total remaining",
                photosToProcess.Count,
                totalRemaining);

            var processed = 0;
            var generated = 0;
            var errors = 0;

            foreach (var photo in photosToProcess)
            {
                // The counter rises before the attempt, so processed includes photos that end as
                // errors.
                processed++;
                
                try
                {
                    // Generate and upload thumbnail from the original image
                    var thumbnailUrl = await _cloudStorage.GenerateAndUploadThumbnailAsync(
                        photo.Url,
                        photo.OrganizationId,
                        320,
                        85,
                        cancellationToken);

                    // A null or empty URL counts as an error without any exception, and
                    // ThumbnailUrl stays unset, so a later batch selects the photo again.
                    if (string.IsNullOrEmpty(thumbnailUrl))
                    {
                        _logger.LogWarning(
                            "Failed to generate thumbnail for photo {PhotoId}",
                            photo.Id);
                        errors++;
                        continue;
                    }

                    // Update the photo's ThumbnailUrl
                    photo.SetThumbnailUrl(thumbnailUrl);
                    generated++;

                    _logger.LogDebug(
                        "Generated thumbnail for photo {PhotoId}: {ThumbnailUrl}",
                        photo.Id,
                        thumbnailUrl);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex,
                        "Error generating thumbnail for photo {PhotoId}",
                        photo.Id);
                    // An exception from one photo does not stop the batch, and earlier successes
                    // are still saved below.
                    errors++;
                }
            }

            // Save all changes
            await _dbContext.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Thumbnail backfill complete: {Processed} processed, {Generated} generated, {Errors} errors",
                processed,
                generated,
                errors);

            // Example: 250 matching photos, a BatchSize of 100 and 7 failures give PhotosProcessed
            // 100, ThumbnailsGenerated 93, Errors 7 and RemainingPhotos 150, even though the 7
            // failed photos still lack thumbnails.
            return new BackfillPhotoThumbnailsResult
            {
                Success = true,
                PhotosProcessed = processed,
                ThumbnailsGenerated = generated,
                Errors = errors,
                RemainingPhotos = totalRemaining - processed
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during thumbnail backfill");
            // The counts stay at their default of zero here, even if some thumbnails were
            // generated before the failure.
            return new BackfillPhotoThumbnailsResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }
}
