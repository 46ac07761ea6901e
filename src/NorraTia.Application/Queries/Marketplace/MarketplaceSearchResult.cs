/*
 * Shapes a paged marketplace search response: a list of flattened listing DTOs alongside the total
 * count, page and page size values.
 */
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Queries.Marketplace;

public class MarketplaceSearchResult
{
    public int TotalCount { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
    public List<MarketplaceListingDto> Listings { get; set; } = new();
}

public class MarketplaceListingDto
{
    public Guid Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Scale { get; set; } = string.Empty;
    public string Condition { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public string RoadName { get; set; } = string.Empty;
    public string ModelNumber { get; set; } = string.Empty;
    /// <summary>
    /// The price is held as whole cents in an int, so 12999 stands for 129.99 in the major unit and
    /// no floating-point rounding is involved.
    /// </summary>
    public int AskingPriceCents { get; set; }
    public bool PriceNegotiable { get; set; }
    public Guid SellerId { get; set; }
    public string SellerName { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;
    public ListingStatus Status { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// It starts as a new instance, so it is non-null even when nothing is assigned.
    /// </summary>
    public ShippingOptions ShippingOptions { get; set; } = new();
    public int ViewCount { get; set; }
    public int WatcherCount { get; set; }
    public bool IsFeatured { get; set; }
    /// <summary>
    /// This is the only nullable string here; it stays null when no photo URL is supplied, whereas
    /// the other strings default to empty.
    /// </summary>
    public string? PrimaryPhotoUrl { get; set; }
}
