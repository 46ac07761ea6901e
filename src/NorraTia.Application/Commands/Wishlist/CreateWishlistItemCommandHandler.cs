using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Wishlist;

/// <summary>
/// Command to create a new wishlist item
/// </summary>
public class CreateWishlistItemCommand : ICommand<CreateWishlistItemResult>
{
    public Guid OrganizationId { get; set; }
    
    /// <summary>
    /// The wishlist to add this item to. If not specified, uses default wishlist.
    /// </summary>
    public Guid? WishlistId { get; set; }
    
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Manufacturer { get; set; }
    public string? ModelNumber { get; set; }
    public string? Scale { get; set; }
    public decimal? EstimatedPrice { get; set; }
    public WishlistPriority Priority { get; set; } = WishlistPriority.Medium;
    public string? Notes { get; set; }
    public string? ExternalLink { get; set; }
    public string? PhotoUrl { get; set; }
}

/// <summary>
/// Result from creating a wishlist item
/// </summary>
public class CreateWishlistItemResult
{
    public bool Success { get; set; }
    public Guid WishlistItemId { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for CreateWishlistItemCommand
/// </summary>
public class CreateWishlistItemCommandHandler : ICommandHandler<CreateWishlistItemCommand, CreateWishlistItemResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<CreateWishlistItemCommandHandler> _logger;

    public CreateWishlistItemCommandHandler(
        IApplicationDbContext context,
        ILogger<CreateWishlistItemCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<CreateWishlistItemResult> HandleAsync(CreateWishlistItemCommand command, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("CreateWishlistItemCommand received for org {OrgId}, wishlistId: {WishlistId}, name: {Name}",
            command.OrganizationId, command.WishlistId, command.Name);

        // Verify organization exists
        var orgExists = await _context.Organizations
            .AnyAsync(o => o.Id == command.OrganizationId && o.DeletedAt == null, cancellationToken);

        // The organization is checked before the name, so a missing organization takes precedence
        // over a missing name in the error returned.
        if (!orgExists)
        {
            return new CreateWishlistItemResult
            {
                Success = false,
                ErrorMessage = "Organization not found"
            };
        }

        // Validate required fields
        if (string.IsNullOrWhiteSpace(command.Name))
        {
            return new CreateWishlistItemResult
            {
                Success = false,
                ErrorMessage = "Name is required"
            };
        }

        // Get or determine target wishlist
        Guid? targetWishlistId = command.WishlistId;

        // If a specific wishlist was requested, it must belong to the organization
        if (targetWishlistId.HasValue)
        {
            // An explicit wishlist id must be live and belong to the same organization; otherwise
            // the request fails instead of falling back to the default.
            var wishlistExists = await _context.Wishlists
                .AnyAsync(w => w.Id == targetWishlistId.Value
                    && w.OrganizationId == command.OrganizationId
                    && w.DeletedAt == null, cancellationToken);

            if (!wishlistExists)
            {
                return new CreateWishlistItemResult
                {
                    Success = false,
                    ErrorMessage = "Wishlist not found"
                };
            }
        }

        // If no specific wishlist requested, try to find default wishlist
        if (!targetWishlistId.HasValue)
        {
            var defaultWishlist = await _context.Wishlists
                .FirstOrDefaultAsync(w => w.OrganizationId == command.OrganizationId && w.IsDefault && w.DeletedAt == null, cancellationToken);

            // When no default wishlist exists the item is still created, just without a wishlist,
            // and the metric update below is skipped.
            if (defaultWishlist is not null)
            {
                targetWishlistId = defaultWishlist.Id;
                _logger.LogInformation("No WishlistId provided, using default wishlist: {WishlistId}", targetWishlistId);
            }
            else
            {
                _logger.LogWarning("No WishlistId provided and no default wishlist found for org {OrgId}", command.OrganizationId);
            }
        }

        // Create wishlist item
        var wishlistItem = targetWishlistId.HasValue
            ? WishlistItem.CreateInWishlist(
                organizationId: command.OrganizationId,
                wishlistId: targetWishlistId.Value,
                name: command.Name,
                priority: command.Priority)
            : WishlistItem.Create(
                organizationId: command.OrganizationId,
                name: command.Name,
                priority: command.Priority);

        // Update details if any optional fields are provided
        if (!string.IsNullOrWhiteSpace(command.Description) ||
            !string.IsNullOrWhiteSpace(command.Manufacturer) ||
            !string.IsNullOrWhiteSpace(command.ModelNumber) ||
            !string.IsNullOrWhiteSpace(command.Scale) ||
            command.EstimatedPrice.HasValue)
        {
            // All details are written together whenever any one is present; Name is passed again
            // because UpdateDetails takes it alongside the rest.
            wishlistItem.UpdateDetails(
                name: command.Name,
                description: command.Description,
                manufacturer: command.Manufacturer,
                modelNumber: command.ModelNumber,
                scale: command.Scale,
                estimatedPrice: command.EstimatedPrice);
        }

        // Update notes if provided
        if (!string.IsNullOrWhiteSpace(command.Notes))
        {
            wishlistItem.UpdateNotes(command.Notes);
        }

        // Add external link if provided
        if (!string.IsNullOrWhiteSpace(command.ExternalLink))
        {
            wishlistItem.AddExternalLink(command.ExternalLink);
        }

        // Set photo if provided
        if (!string.IsNullOrWhiteSpace(command.PhotoUrl))
        {
            wishlistItem.AttachPhoto(command.PhotoUrl);
        }

        // AddAsync only tracks the item; nothing is stored until the single SaveChanges below, so
        // the item and the wishlist metrics are saved together or not at all.
        await _context.WishlistItems.AddAsync(wishlistItem, cancellationToken);

        // If we have a target wishlist, update its metrics (ItemCount and TotalValue)
        if (targetWishlistId.HasValue)
        {
            // Only live items are loaded, so the recalculated totals ignore soft-deleted items.
            // The new item is still unsaved, but the change tracker's fix-up puts it in Items when
            // the wishlist loads.
            var wishlist = await _context.Wishlists
                .Include(w => w.Items.Where(i => i.DeletedAt == null))
                .FirstOrDefaultAsync(w => w.Id == targetWishlistId.Value
                    && w.OrganizationId == command.OrganizationId
                    && w.DeletedAt == null, cancellationToken);

            if (wishlist is not null)
            {
                // Recalculating after the add makes ItemCount and TotalValue include the new item;
                // for example, 2 live items worth 40 and 60 plus a new one at 25 give ItemCount 3
                // and TotalValue 125, if totals sum estimated prices.
                wishlist.RecalculateMetrics();
                _logger.LogInformation(
                    "Updated wishlist {WishlistId} metrics: ItemCount={ItemCount}, TotalValue={TotalValue}",
                    wishlist.Id, wishlist.ItemCount, wishlist.TotalValue);
            }
        }

        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Wishlist item created successfully: {ItemId} in wishlist {WishlistId}",
            wishlistItem.Id, targetWishlistId);

        return new CreateWishlistItemResult
        {
            Success = true,
            WishlistItemId = wishlistItem.Id
        };
    }
}
