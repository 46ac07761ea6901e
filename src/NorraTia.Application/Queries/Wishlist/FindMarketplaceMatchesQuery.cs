using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Wishlist;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Wishlist;

/// <summary>
/// Query to find marketplace listings that match a wishlist item
/// </summary>
public class FindMarketplaceMatchesQuery : IQuery<Result<MarketplaceMatchResultDto>>
{
    /// <summary>
    /// Keyed by month number only, so costs from March of different years share key 3.
    /// </summary>
    public Guid WishlistItemId { get; set; }
    /// <summary>
    /// Carried on the request itself, unlike handlers that read the tenant from the tenant service.
    /// </summary>
    public Guid OrganizationId { get; set; }
    /// <summary>
    /// Defaults to 20 when the caller does not set a limit.
    /// </summary>
    public int MaxResults { get; set; } = 20;
}
