/*
 * Holds a command that pairs photo ids with display orders for one entity, its FluentValidation
 * rules, and the handler that applies them. The handler validates first, then loads every photo of
 * that entity in the current tenant. For each pair it updates the matching loaded photo through
 * UpdateDetails, keeping the photo's position and caption, and commits everything with a single
 * save. Validation failure, an entity with no photos, and any exception all return false;
 * exceptions are logged, not rethrown.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using FluentValidation;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Photos;

/// <summary>
/// Command to reorder photos for an entity (display_order field)
/// </summary>
public class ReorderPhotosCommand : ICommand<bool>
{
    public Guid EntityId { get; set; }
    /// <summary>
    /// Starts empty rather than null; the validator rejects an empty list.
    /// </summary>
    public List<PhotoOrder> PhotoOrders { get; set; } = new();
}

public class PhotoOrder
{
    public Guid PhotoId { get; set; }
    /// <summary>
    /// The validator requires 0 or more. Pairs are not checked for duplicates, so a repeated photo
    /// id ends with the last pair's order.
    /// </summary>
    public int DisplayOrder { get; set; }
}

public class ReorderPhotosCommandHandler : ICommandHandler<ReorderPhotosCommand, bool>
{
    private readonly IApplicationDbContext _context;
    private readonly IValidator<ReorderPhotosCommand> _validator;
    private readonly ILogger<ReorderPhotosCommandHandler> _logger;

    public ReorderPhotosCommandHandler(
        IApplicationDbContext context,
        IValidator<ReorderPhotosCommand> validator,
        ILogger<ReorderPhotosCommandHandler> logger)
    {
        _context = context;
        _validator = validator;
        _logger = logger;
    }

    public async Task<bool> HandleAsync(ReorderPhotosCommand command, CancellationToken cancellationToken)
    {
        try
        {
            // Validate command
            var validationResult = await _validator.ValidateAsync(command, cancellationToken);
            if (!validationResult.IsValid)
            {
                _logger.LogWarning("Validation failed for ReorderPhotosCommand: {Errors}",
                    string.Join(", ", validationResult.Errors.Select(e => e.ErrorMessage)));
                return false;
            }

            // A missing tenant throws here; the catch below turns it into false.
            var orgId = _context.CurrentTenantId ?? throw new InvalidOperationException("No organization context available");

            // Get the entity's photos within the current organization
            var photos = await _context.Photos
                .Where(p => p.EntityId == command.EntityId && p.OrganizationId == orgId)
                .ToListAsync(cancellationToken);

            // If the entity has no photos in this tenant, the result is false, whatever pairs were
            // sent.
            if (photos.Count == 0)
            {
                _logger.LogWarning("No photos found for entity {EntityId}", command.EntityId);
                return false;
            }

            // Update display orders using domain method
            foreach (var photoOrder in command.PhotoOrders)
            {
                // The search runs only over the loaded list. Ids belonging to another entity or
                // tenant are logged and skipped, and the remaining pairs are still applied.
                var photo = photos.FirstOrDefault(p => p.Id == photoOrder.PhotoId);
                if (photo != null)
                {
                    // Use domain method to update order
                    photo.UpdateDetails(photo.Position, photoOrder.DisplayOrder, photo.Caption);
                    
                    _logger.LogInformation("Updated display order for photo {PhotoId} to {DisplayOrder}",
                        photoOrder.PhotoId, photoOrder.DisplayOrder);
                }
                else
                {
                    _logger.LogWarning("Photo {PhotoId} not found or doesn't belong to entity {EntityId}",
                        photoOrder.PhotoId, command.EntityId);
                }
            }

            // One save commits all the order changes together.
            await _context.SaveChangesAsync(cancellationToken);

            // The count is the number of pairs in the request, skipped ones included.
            _logger.LogInformation("Successfully reordered {Count} photos for entity {EntityId}",
                command.PhotoOrders.Count, command.EntityId);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error reordering photos for entity {EntityId}", command.EntityId);
            // Unlike the delete handler, errors become false instead of propagating.
            return false;
        }
    }
}

public class ReorderPhotosCommandValidator : AbstractValidator<ReorderPhotosCommand>
{
    public ReorderPhotosCommandValidator()
    {
        // NotEmpty on a Guid rejects Guid.Empty.
        RuleFor(x => x.EntityId)
            .NotEmpty()
            .WithMessage("Entity ID is required");

        RuleFor(x => x.PhotoOrders)
            .NotEmpty()
            .WithMessage("At least one photo order is required");

        RuleForEach(x => x.PhotoOrders).ChildRules(photoOrder =>
        {
            photoOrder.RuleFor(x => x.PhotoId)
                .NotEmpty()
                .WithMessage("Photo ID is required");

            // Zero is a valid order.
            photoOrder.RuleFor(x => x.DisplayOrder)
                .GreaterThanOrEqualTo(0)
                .WithMessage("Display order must be non-negative");
        });
    }
}
