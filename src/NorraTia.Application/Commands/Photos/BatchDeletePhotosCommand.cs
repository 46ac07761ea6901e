/*
 * Deletes a set of photos within one organization after checking that the requesting user is an
 * active member of it. The handler bounds the request size and loads only the matching, not yet
 * deleted photos of that organization. It then calls Delete on each one, collects per-photo
 * failures into the batch result and commits all changes with a single save.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RollingStock;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Photos;

/// <summary>
/// Command to batch delete multiple photos.
/// </summary>
public class BatchDeletePhotosCommand : ICommand<Result<BatchOperationResult>>
{
    public Guid OrganizationId { get; set; }
    public Guid RequestingUserId { get; set; }
    public List<Guid> PhotoIds { get; set; } = new();
}

/// <summary>
/// Handler for batch delete photos command.
/// </summary>
public class BatchDeletePhotosCommandHandler : ICommandHandler<BatchDeletePhotosCommand, Result<BatchOperationResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<BatchDeletePhotosCommandHandler> _logger;

    public BatchDeletePhotosCommandHandler(
        IApplicationDbContext context,
        ILogger<BatchDeletePhotosCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<Result<BatchOperationResult>> HandleAsync(
        BatchDeletePhotosCommand command,
        CancellationToken cancellationToken)
    {
        // Both size limits are checked before any database query, and a list of exactly 1000 ids
        // is allowed.
        if (command.PhotoIds.Count == 0)
            return Result<BatchOperationResult>.Failure("No photos specified for deletion.");

        if (command.PhotoIds.Count > 1000)
            return Result<BatchOperationResult>.Failure("Maximum 1000 photos can be deleted at once.");

        // Verify organization access
        var hasAccess = await _context.OrganizationMemberships
            .AnyAsync(om => om.OrganizationId == command.OrganizationId 
                         && om.UserId == command.RequestingUserId
                         && om.DeletedAt == null, 
                      cancellationToken);

        if (!hasAccess)
            return Result<BatchOperationResult>.Failure("You are not a member of this organization.");

        var result = new BatchOperationResult();

        // Ids that do not exist, belong to another organization or are already deleted are dropped
        // without notice, and duplicate ids still yield each photo once. For example, 5 ids with 3
        // matches give a SuccessCount of at most 3 and no failure entries for the other 2.
        var photos = await _context.Photos
            .Where(p => command.PhotoIds.Contains(p.Id) 
                     && p.OrganizationId == command.OrganizationId
                     && p.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // This fails only when nothing matches; a partial match goes ahead with the photos found.
        if (photos.Count == 0)
            return Result<BatchOperationResult>.Failure("No photos found to delete.");

        foreach (var photo in photos)
        {
            try
            {
                photo.Delete();
                result.SuccessCount++;
            }
            catch (Exception ex)
            {
                result.FailureCount++;
                result.Errors.Add($"Photo {photo.Id}: {ex.Message}");
                _logger.LogError(ex, "Failed to delete photo {PhotoId}", photo.Id);
            }
        }

        // The save runs even when some Delete calls threw, so the successful deletions are stored
        // together.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Batch deleted {Count} photos for org {OrgId}",
            result.SuccessCount, command.OrganizationId);

        return Result<BatchOperationResult>.Success(result);
    }
}
