/*
 * Partially updates the position, display order and caption of one photo in the current tenant.
 * Fields left null keep their stored values. Every outcome is returned as a Result<bool>, so
 * exceptions never reach the caller.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Photos;

public class UpdatePhotoMetadataCommand : ICommand<Result<bool>>
{
    public Guid PhotoId { get; set; }
    public PhotoPosition? Position { get; set; }
    public int? DisplayOrder { get; set; }
    public string? Caption { get; set; }
}

public class UpdatePhotoMetadataHandler : ICommandHandler<UpdatePhotoMetadataCommand, Result<bool>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<UpdatePhotoMetadataHandler> _logger;

    public UpdatePhotoMetadataHandler(IApplicationDbContext context, ILogger<UpdatePhotoMetadataHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<Result<bool>> HandleAsync(UpdatePhotoMetadataCommand command, CancellationToken cancellationToken)
    {
        try
        {
            var orgId = _context.CurrentTenantId ?? throw new InvalidOperationException("No organization context available");

            var photo = await _context.Photos
                .FirstOrDefaultAsync(p => p.Id == command.PhotoId && p.OrganizationId == orgId, cancellationToken);

            if (photo == null)
            {
                // A photo that is missing or belongs to another tenant is reported as a failure,
                // not as an exception.
                return Result<bool>.Failure("Photo not found");
            }

            // Update only provided fields (using UpdateDetails method)
            if (command.Position != null || command.DisplayOrder != null || !string.IsNullOrWhiteSpace(command.Caption))
            {
                // This branch runs only if Position or DisplayOrder is set, or Caption is
                // non-blank. Example: Position null, DisplayOrder 3, Caption null gives
                // UpdateDetails(photo.Position, 3, photo.Caption). A whitespace-only caption on
                // its own skips the branch. Sent together with another field, it is passed
                // through, because ?? only replaces null.
                var position = command.Position ?? photo.Position;
                var displayOrder = command.DisplayOrder ?? photo.DisplayOrder;
                var caption = command.Caption ?? photo.Caption;
                
                photo.UpdateDetails(position, displayOrder, caption);
            }

            // The save runs even when the branch above changed nothing.
            await _context.SaveChangesAsync(cancellationToken);

            return Result<bool>.Success(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating photo metadata {PhotoId}", command.PhotoId);
            // Any exception, including a missing tenant, becomes this generic failure message.
            return Result<bool>.Failure("Failed to update photo metadata");
        }
    }
}
