/*
 * Lists one organization's non-deleted wishlists as summary DTOs. The organization comes from the
 * query, or from the current user when the query leaves it null. The default wishlist is listed
 * first and the rest follow in name order, and the whole query runs in the database.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Wishlist;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Wishlist;

/// <summary>
/// Handler for getting all wishlists.
/// </summary>
public class GetUserWishlistsQueryHandler : IQueryHandler<GetUserWishlistsQuery, List<WishlistDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;

    public GetUserWishlistsQueryHandler(IApplicationDbContext context, ICurrentUserService currentUserService)
    {
        _context = context;
        _currentUserService = currentUserService;
    }

    public async Task<List<WishlistDto>> HandleAsync(GetUserWishlistsQuery query, CancellationToken cancellationToken = default)
    {
        // An explicit OrganizationId in the query overrides the caller's own organization. The
        // current user's organization is used only when the query value is null.
        var organizationId = query.OrganizationId ?? _currentUserService.OrganizationId;

        return await _context.Wishlists
            .Where(w => w.OrganizationId == organizationId && w.DeletedAt == null)
            .OrderByDescending(w => w.IsDefault)
            .ThenBy(w => w.Name)
            .Select(w => new WishlistDto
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
                CreatedAt = w.CreatedAt
            })
            .ToListAsync(cancellationToken);
    }
}
