using NorraTia.Application.DTOs.Wishlist;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Wishlist;

/// <summary>
/// Query to get all wishlists for the current user's organization.
/// </summary>
public class GetUserWishlistsQuery : IQuery<List<WishlistDto>>
{
    /// <summary>
    /// When null, the handler falls back to the current user's organization.
    /// </summary>
    public Guid? OrganizationId { get; set; }
}
