using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Wishlist;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Wishlist;

/// <summary>
/// Query to get a wishlist with all items.
/// </summary>
public class GetWishlistWithItemsQuery : IQuery<WishlistDetailDto>
{
    /// <summary>
    /// The wishlist is looked up only within the current user's organization.
    /// </summary>
    public Guid WishlistId { get; set; }
}

/// <summary>
/// Handler for getting a wishlist with items.
/// </summary>
public class GetWishlistWithItemsQueryHandler : IQueryHandler<GetWishlistWithItemsQuery, WishlistDetailDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;

    public GetWishlistWithItemsQueryHandler(IApplicationDbContext context, ICurrentUserService currentUserService)
    {
        _context = context;
        _currentUserService = currentUserService;
    }

    /// <summary>
    /// Returns null when the wishlist does not exist, is soft-deleted or belongs to another
    /// organization.
    /// </summary>
    public async Task<WishlistDetailDto?> HandleAsync(
        GetWishlistWithItemsQuery query,
        CancellationToken cancellationToken = default)
    {
        // Unlike GetUserWishlistsQuery, this has no explicit override and always uses the current
        // user's organization.
        var organizationId = _currentUserService.OrganizationId;

        var wishlist = await _context.Wishlists
            .Where(w => w.Id == query.WishlistId && w.OrganizationId == organizationId && w.DeletedAt == null)
            .Select(w => new WishlistDetailDto
            {
                Id = w.Id,
                Name = w.Name,
                Description = w.Description,
                IsDefault = w.IsDefault,
                ItemCount = w.ItemCount,
                TotalValue = w.TotalValue,
                LastActivityAt = w.LastActivityAt,
                IsPublic = w.IsPublic,
                ShareSlug = w.ShareSlug,
                CreatedAt = w.CreatedAt,
                AllowClaiming = w.AllowClaiming,
                ShowPrices = w.ShowPrices,
                ShowPurchased = w.ShowPurchased
            })
            .FirstOrDefaultAsync(cancellationToken);

        // Items are read only after the wishlist has passed the organization check. The item query
        // filters by WishlistId alone, so it depends on this check for isolation.
        if (wishlist == null)
            return null;

        // Get items separately to avoid complex nested query issues
        // Highest Priority values come first here, the reverse of the shared-items ordering.
        // Priority and Status are cast to int, and IsClaimed reveals only whether someone has
        // claimed the item, not who.
        wishlist.Items = await _context.WishlistItems
            .Where(i => i.WishlistId == query.WishlistId && i.DeletedAt == null)
            .OrderByDescending(i => i.Priority)
            .ThenBy(i => i.Name)
            .Select(i => new WishlistItemSummaryDto
            {
                Id = i.Id,
                Name = i.Name,
                Manufacturer = i.Manufacturer,
                ModelNumber = i.ModelNumber,
                EstimatedPrice = i.EstimatedPrice,
                Priority = (int)i.Priority,
                Status = (int)i.Status,
                PhotoUrl = i.PhotoUrl,
                IsClaimed = i.ClaimedBy != null
            })
            .ToListAsync(cancellationToken);

        return wishlist;
    }
}
