using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Wishlist;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Wishlist;

/// <summary>
/// Query to get a public shared wishlist by share slug
/// </summary>
public class GetPublicWishlistQuery : IQuery<Result<PublicWishlistDto>>
{
    /// <summary>
    /// Matched against the wishlist's share slug; an empty slug is the default when none is given.
    /// </summary>
    public string ShareSlug { get; set; } = string.Empty;
}
