/*
 * Carries the inputs for a filtered, sorted and paged marketplace search that yields a
 * MarketplaceSearchResult. With no values set, it asks for page 1 of 20, newest first.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Marketplace;

/// <summary>
/// Search marketplace listings with filters and pagination
/// </summary>
public class SearchMarketplaceQuery : IQuery<MarketplaceSearchResult>
{
    public string? SearchText { get; set; }
    public string? Category { get; set; }
    public string? Scale { get; set; }
    public string? Condition { get; set; }
    /// <summary>
    /// Bounds are in whole cents, for example 5000 for 50.00.
    /// </summary>
    public int? MinPriceCents { get; set; }
    public int? MaxPriceCents { get; set; }
    public bool FreeShippingOnly { get; set; }
    public bool LocalPickupOnly { get; set; }
    public bool NegotiableOnly { get; set; }
    public string SortBy { get; set; } = "newest"; // newest, price_low, price_high, ending_soon
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
}
