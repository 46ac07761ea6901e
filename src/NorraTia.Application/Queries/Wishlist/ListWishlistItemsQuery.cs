/*
 * Holds the filters for listing wishlist items in one organization. OrganizationId is a required,
 * non-nullable Guid. The wishlist, priority, status, scale, manufacturer and search term are all
 * nullable.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Wishlist;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Wishlist;

/// <summary>
/// Query to list wishlist items for an organization.
/// </summary>
public class ListWishlistItemsQuery : IQuery<Result<List<WishlistItemDto>>>
{
    public Guid OrganizationId { get; set; }
    public Guid? WishlistId { get; set; }
    public WishlistPriority? Priority { get; set; }
    public WishlistStatus? Status { get; set; }
    public string? Scale { get; set; }
    public string? Manufacturer { get; set; }
    public string? SearchTerm { get; set; }
    /// <summary>
    /// Defaults to true when the creator of the query does not set it.
    /// </summary>
    public bool IncludeShared { get; set; } = true;
}
