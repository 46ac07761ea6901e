using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Marketplace;

/// <summary>
/// Query to search marketplace listings with filters and pagination
/// </summary>
public class SearchMarketplaceQuery : IQuery<MarketplaceSearchResult>
{
    /// <summary>
    /// Search term (searches title, description, manufacturer, road name, model number)
    /// </summary>
    public string? SearchText { get; init; }

    /// <summary>
    /// Scale filter (HO, N, O, G, Z, S, Gauge1)
    /// </summary>
    public string? Scale { get; init; }

    /// <summary>
    /// Condition filter
    /// </summary>
    public string? Condition { get; init; }

    /// <summary>
    /// Minimum price in cents
    /// </summary>
    public int? MinPriceCents { get; init; }

    /// <summary>
    /// Maximum price in cents
    /// </summary>
    public int? MaxPriceCents { get; init; }

    /// <summary>
    /// Location/region filter
    /// </summary>
    public string? Location { get; init; }

    /// <summary>
    /// Category filter (locomotives, freight, passenger, etc.)
    /// </summary>
    public string? Category { get; init; }

    /// <summary>
    /// Filter for free shipping only
    /// </summary>
    public bool FreeShippingOnly { get; init; }

    /// <summary>
    /// Filter for local pickup available
    /// </summary>
    public bool LocalPickupOnly { get; init; }

    /// <summary>
    /// Filter for negotiable pricing only
    /// </summary>
    public bool NegotiableOnly { get; init; }

    /// <summary>
    /// Sort order ("price_low", "price_high", "newest", "popular")
    /// </summary>
    public string? SortBy { get; init; }

    /// <summary>
    /// Page number (1-based)
    /// </summary>
    public int Page { get; init; } = 1;

    /// <summary>
    /// Number of items per page
    /// </summary>
    public int PageSize { get; init; } = 24;
}
