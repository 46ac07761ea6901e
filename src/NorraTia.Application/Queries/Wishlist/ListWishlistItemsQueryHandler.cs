/*
 * Lists an organization's wishlist items that are not soft-deleted, narrowing the set by whichever
 * optional criteria the request carries. Each supplied filter adds another Where clause, so all
 * conditions must hold together. The composed query runs once, at ToListAsync, and the entities
 * are then copied into WishlistItemDto objects. There is no failure path: when nothing matches,
 * the result is a successful, empty list.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Wishlist;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.Wishlist;

/// <summary>
/// Handler for listing wishlist items
/// </summary>
public class ListWishlistItemsQueryHandler : IQueryHandler<ListWishlistItemsQuery, Result<List<WishlistItemDto>>>
{
    private readonly IApplicationDbContext _context;

    public ListWishlistItemsQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<List<WishlistItemDto>>> HandleAsync(ListWishlistItemsQuery request, CancellationToken cancellationToken)
    {
        // Every later filter narrows this base condition. Items from another organization, or
        // items with DeletedAt set, are excluded whatever the other request fields say.
        var query = _context.WishlistItems
            .Where(w => w.OrganizationId == request.OrganizationId && w.DeletedAt == null);

        // Filter by wishlist if specified
        if (request.WishlistId.HasValue)
        {
            query = query.Where(w => w.WishlistId == request.WishlistId.Value);
        }

        // Apply filters
        if (request.Priority.HasValue)
        {
            query = query.Where(w => w.Priority == request.Priority.Value);
        }

        if (request.Status.HasValue)
        {
            query = query.Where(w => w.Status == request.Status.Value);
        }

        // A whitespace-only Scale or Manufacturer counts as absent. Otherwise the match is exact
        // equality, unlike the search term below.
        if (!string.IsNullOrWhiteSpace(request.Scale))
        {
            query = query.Where(w => w.Scale == request.Scale);
        }

        if (!string.IsNullOrWhiteSpace(request.Manufacturer))
        {
            query = query.Where(w => w.Manufacturer == request.Manufacturer);
        }

        // Search term - search in name, manufacturer, model number, description
        if (!string.IsNullOrWhiteSpace(request.SearchTerm))
        {
            // Both sides are lowercased, so matching is a case-insensitive substring test: the
            // term "Loco" matches the name "Diesel locomotive". The nullable columns are
            // null-checked first; Name is not.
            var searchTerm = request.SearchTerm.ToLower();
            query = query.Where(w =>
                w.Name.ToLower().Contains(searchTerm) ||
                (w.Manufacturer != null && w.Manufacturer.ToLower().Contains(searchTerm)) ||
                (w.ModelNumber != null && w.ModelNumber.ToLower().Contains(searchTerm)) ||
                (w.Description != null && w.Description.ToLower().Contains(searchTerm)));
        }

        // Exclude shared items if not requested
        if (!request.IncludeShared)
        {
            // With IncludeShared false, items flagged IsShared are dropped; with true, shared and
            // unshared items are both returned.
            query = query.Where(w => !w.IsShared);
        }

        // Order by priority, then by created date (newest first)
        var items = await query
            .OrderBy(w => w.Priority)
            .ThenByDescending(w => w.CreatedAt)
            .ToListAsync(cancellationToken);

        // Mapping runs in memory after the query has executed, copying each field one-to-one.
        var dtos = items.Select(w => new WishlistItemDto
        {
            Id = w.Id,
            PublicId = w.PublicId,
            OrganizationId = w.OrganizationId,
            WishlistId = w.WishlistId,
            Name = w.Name,
            Manufacturer = w.Manufacturer,
            ModelNumber = w.ModelNumber,
            Scale = w.Scale,
            EstimatedPrice = w.EstimatedPrice,
            Priority = w.Priority,
            Status = w.Status,
            PhotoUrl = w.PhotoUrl,
            ExternalLink = w.ExternalLink,
            IsShared = w.IsShared,
            ClaimedBy = w.ClaimedBy,
            ClaimedAt = w.ClaimedAt,
            CreatedAt = w.CreatedAt,
            UpdatedAt = w.UpdatedAt
        }).ToList();

        return Result<List<WishlistItemDto>>.Success(dtos);
    }
}
