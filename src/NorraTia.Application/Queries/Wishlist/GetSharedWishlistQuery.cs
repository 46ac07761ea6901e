using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Wishlist;
using NorraTia.SharedKernel;
using System;

namespace NorraTia.Application.Queries.Wishlist;

/// <summary>
/// Query to get shared wishlist items for an organization.
/// </summary>
public class GetSharedWishlistQuery : IQuery<Result<List<WishlistItemDto>>>
{
    /// <summary>
    /// Only items belonging to this organization are returned; no fallback to the current user's
    /// organization.
    /// </summary>
    public Guid OrganizationId { get; set; }
}
