using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Wishlist;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Wishlist;

/// <summary>
/// Query to get a single wishlist item with its price history.
/// </summary>
public class GetWishlistItemQuery : IQuery<Result<WishlistItemDetailDto>>
{
    /// <summary>
    /// The item is found only if it also belongs to OrganizationId, so an Id from another
    /// organization reads as not found.
    /// </summary>
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
}
