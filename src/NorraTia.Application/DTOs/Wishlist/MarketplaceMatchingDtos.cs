namespace NorraTia.Application.DTOs.Wishlist;

/// <summary>
/// Result of finding marketplace listings that match wishlist items
/// </summary>
public class MarketplaceMatchResultDto
{
    /// <summary>
    /// The wishlist item ID that was searched for
    /// </summary>
    public Guid WishlistItemId { get; set; }

    /// <summary>
    /// The wishlist item name that was searched for
    /// </summary>
    public string WishlistItemName { get; set; } = string.Empty;

    /// <summary>
    /// The estimated/desired price on the wishlist item
    /// </summary>
    public decimal? EstimatedPrice { get; set; }

    /// <summary>
    /// List of matching marketplace listings
    /// </summary>
    public List<MarketplaceMatchDto> Matches { get; set; } = new();

    /// <summary>
    /// Total count of matching listings found
    /// </summary>
    public int TotalMatchCount { get; set; }
}

/// <summary>
/// A single marketplace listing that matches a wishlist item
/// </summary>
public class MarketplaceMatchDto
{
    /// <summary>
    /// The marketplace listing ID
    /// </summary>
    public Guid ListingId { get; set; }

    /// <summary>
    /// Listing title
    /// </summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Listing description
    /// </summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Asking price
    /// </summary>
    public decimal Price { get; set; }

    /// <summary>
    /// Whether the price is negotiable
    /// </summary>
    public bool IsNegotiable { get; set; }

    /// <summary>
    /// Scale/manufacturer match info
    /// </summary>
    public string? Manufacturer { get; set; }
    /// <summary>
    /// ModelNumber and Scale carry no comment of their own; they sit alongside Manufacturer as
    /// match attributes.
    /// </summary>
    public string? ModelNumber { get; set; }
    public string? Scale { get; set; }

    /// <summary>
    /// Condition of the item
    /// </summary>
    public string? Condition { get; set; }

    /// <summary>
    /// Seller's organization ID
    /// </summary>
    public Guid SellerId { get; set; }

    /// <summary>
    /// Seller's name for display
    /// </summary>
    public string SellerName { get; set; } = string.Empty;

    /// <summary>
    /// Primary photo URL
    /// </summary>
    public string? PhotoUrl { get; set; }

    /// <summary>
    /// Match quality label
    /// </summary>
    public string MatchQuality { get; set; } = "Low";

    /// <summary>
    /// Price comparison to wishlist target price (negative = cheaper)
    /// </summary>
    public decimal? PriceDifference { get; set; }

    /// <summary>
    /// When the listing was created
    /// </summary>
    public DateTime ListedAt { get; set; }

    /// <summary>
    /// When the listing will expire
    /// </summary>
    public DateTime? ExpiresAt { get; set; }
}
