/*
 * Makes one photo the primary for the entity it belongs to, inside the current tenant. The handler
 * finds the photo by id and organization. It then loads every photo with the same EntityId and
 * EntityType in that organization, calls SetAsPrimary on the target and UnsetAsPrimary on any
 * other photo that is currently primary, and saves once. A missing photo returns false, and
 * exceptions are logged and rethrown. The validator only rejects Guid.Empty as the id.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using FluentValidation;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Photos;

public class SetPhotoAsPrimaryCommand : ICommand<bool>
{
    public Guid Id { get; set; }
}

public class SetPhotoAsPrimaryCommandValidator : AbstractValidator<SetPhotoAsPrimaryCommand>
{
    public SetPhotoAsPrimaryCommandValidator()
    {
        RuleFor(x => x.Id)
            .NotEmpty()
            .WithMessage("Photo ID is required");
    }
}

public class SetPhotoAsPrimaryCommandHandler : ICommandHandler<SetPhotoAsPrimaryCommand, bool>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<SetPhotoAsPrimaryCommandHandler> _logger;

    public SetPhotoAsPrimaryCommandHandler(
        IApplicationDbContext context,
        ILogger<SetPhotoAsPrimaryCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<bool> HandleAsync(SetPhotoAsPrimaryCommand request, CancellationToken cancellationToken)
    {
        try
        {
            var orgId = _context.CurrentTenantId ?? throw new InvalidOperationException("No organization context available");

            var photo = await _context.Photos
                .FirstOrDefaultAsync(p => p.Id == request.Id && p.OrganizationId == orgId, cancellationToken);

            if (photo == null)
            {
                _logger.LogWarning("Photo with ID {Id} not found", request.Id);
                return false;
            }

            // First, unset all other photos as primary for this entity
            var otherPhotos = await _context.Photos
                .Where(p => p.EntityId == photo.EntityId && p.EntityType == photo.EntityType && p.OrganizationId == orgId)
                .ToListAsync(cancellationToken);

            // Example: the entity has photos A (primary), B and C, and the request names C. C gets
            // SetAsPrimary, A gets UnsetAsPrimary, and B is not touched.
            foreach (var otherPhoto in otherPhotos)
            {
                if (otherPhoto.Id == request.Id)
                {
                    // Set this photo as primary
                    otherPhoto.SetAsPrimary();
                    _logger.LogInformation("Set photo {Id} as primary for entity {EntityId} ({EntityType})", 
                        request.Id, photo.EntityId, photo.EntityType);
                }
                else if (otherPhoto.IsPrimary)
                {
                    // Unset other photos as primary
                    otherPhoto.UnsetAsPrimary();
                    _logger.LogInformation("Unset photo {Id} as primary for entity {EntityId} ({EntityType})", 
                        otherPhoto.Id, photo.EntityId, photo.EntityType);
                }
            }

            // A single save commits the set and the unsets together.
            await _context.SaveChangesAsync(cancellationToken);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error setting photo {Id} as primary", request.Id);
            // Rethrown after logging, so callers see the exception rather than false.
            throw;
        }
    }
}
