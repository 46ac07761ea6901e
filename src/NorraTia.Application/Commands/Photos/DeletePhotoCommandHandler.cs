/*
 * Deletes one photo of the current tenant. The photo is looked up by both id and organization. Its
 * stored file and any thumbnail are removed through the storage service, then the row is removed
 * and saved. A photo that is not found yields false. A storage failure is logged and does not stop
 * the database delete. Any other failure is logged and rethrown to the caller.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Photos;

public class DeletePhotoCommandHandler : ICommandHandler<DeletePhotoCommand, bool>
{
    private readonly IApplicationDbContext _context;
    private readonly IStorageService _storageService;
    private readonly ILogger<DeletePhotoCommandHandler> _logger;

    public DeletePhotoCommandHandler(
        IApplicationDbContext context,
        IStorageService storageService,
        ILogger<DeletePhotoCommandHandler> logger)
    {
        _context = context;
        _storageService = storageService;
        _logger = logger;
    }

    public async Task<bool> HandleAsync(DeletePhotoCommand request, CancellationToken cancellationToken)
    {
        try
        {
            // The tenant id scopes the lookup, so a photo of another organization reads as not
            // found. A missing tenant throws here, and the outer catch logs and rethrows it.
            var orgId = _context.CurrentTenantId ?? throw new InvalidOperationException("No organization context available");

            var photo = await _context.Photos
                .FirstOrDefaultAsync(p => p.Id == request.Id && p.OrganizationId == orgId, cancellationToken);

            if (photo == null)
            {
                _logger.LogWarning("Photo with ID {Id} not found for deletion", request.Id);
                return false;
            }

            // Delete files from storage
            try
            {
                // The main file goes first; if it throws, control jumps to the catch and the
                // thumbnail delete is skipped too.
                await _storageService.DeleteFileAsync(photo.StorageUrl, cancellationToken);
                // A thumbnail is optional, so a null or empty url means only one storage call.
                if (!string.IsNullOrEmpty(photo.ThumbnailUrl))
                {
                    await _storageService.DeleteFileAsync(photo.ThumbnailUrl, cancellationToken);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting photo files from storage for photo {Id}", request.Id);
                // Continue with database deletion even if file deletion fails
            }

            // Delete from database
            _context.Photos.Remove(photo);
            // The save runs after the storage attempts, so the row is removed even when the files
            // could not be.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Successfully deleted photo {Id} for entity {EntityId} ({EntityType})", 
                request.Id, photo.EntityId, photo.EntityType);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting photo {Id}", request.Id);
            // The exception is rethrown rather than turned into false, so callers must handle it.
            throw;
        }
    }
}
