using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Wishlist;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Wishlist;

/// <summary>
/// Looks up a wishlist item by its share slug rather than by organisation and id.
/// </summary>
public class GetPublicWishlistItemQuery : IQuery<Result<WishlistItemDetailDto>>
{
    public string ShareSlug { get; set; } = string.Empty;
}
