/*
 * Returns the shared, non-deleted wishlist items of one organization as DTOs, ordered by priority
 * and then newest first. The filter, the ordering and the projection are built as one query on the
 * database context, and ToListAsync runs it, so only the mapped columns are read. The result is
 * always a success. An organization with no shared items gives an empty list, not a failure.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Wishlist;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Wishlist;

/// <summary>
/// Handler for getting shared wishlist items.
/// </summary>
public class GetSharedWishlistQueryHandler : IQueryHandler<GetSharedWishlistQuery, Result<List<WishlistItemDto>>>
{
    private readonly IApplicationDbContext _context;

    public GetSharedWishlistQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<List<WishlistItemDto>>> HandleAsync(
        GetSharedWishlistQuery query,
        CancellationToken cancellationToken = default)
    {
        // Priority sorts ascending by the enum's underlying value. Among items of equal priority,
        // the most recently created comes first. Deleted items are excluded by the DeletedAt null
        // check, even if they are still marked shared.
        var items = await _context.WishlistItems
            .Where(w => w.OrganizationId == query.OrganizationId &&
                        w.IsShared &&
                        w.DeletedAt == null)
            .OrderBy(w => w.Priority)
            .ThenByDescending(w => w.CreatedAt)
            .Select(w => new WishlistItemDto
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
            })
            .ToListAsync(cancellationToken);

        // There is no failure branch, so an unknown organization id also gives an empty success
        // list.
        return Result<List<WishlistItemDto>>.Success(items);
    }
}
