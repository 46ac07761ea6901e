namespace NorraTia.Application.DTOs.Wishlist;

/// <summary>
/// Result of searching multiple sources for a product
/// </summary>
public class SearchProductSourcesResultDto
{
    /// <summary>
    /// Whether the search was successful
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// The query used for the search
    /// </summary>
    public string SearchQuery { get; set; } = string.Empty;

    /// <summary>
    /// List of sources searched
    /// </summary>
    public List<string> SourcesSearched { get; set; } = new();

    /// <summary>
    /// Number of sources searched
    /// </summary>
    public int TotalSourcesSearched { get; set; }

    /// <summary>
    /// Products found across all sources
    /// </summary>
    public List<ProductSourceDto> Sources { get; set; } = new();

    /// <summary>
    /// Total number of listings found across all sources
    /// </summary>
    public int TotalListingsFound { get; set; }

    /// <summary>
    /// Search duration
    /// </summary>
    public TimeSpan SearchDuration { get; set; }

    /// <summary>
    /// Any errors encountered during search
    /// </summary>
    public List<string> Errors { get; set; } = new();

    /// <summary>
    /// Lowest price found across all sources
    /// </summary>
    public decimal? LowestPrice { get; set; }

    /// <summary>
    /// Highest price found across all sources
    /// </summary>
    public decimal? HighestPrice { get; set; }

    /// <summary>
    /// Average price across all sources
    /// </summary>
    public decimal? AveragePrice { get; set; }

    /// <summary>
    /// New items found
    /// </summary>
    public int NewListingsCount { get; set; }

    /// <summary>
    /// Used/Refurb items found
    /// </summary>
    public int UsedListingsCount { get; set; }

    /// <summary>
    /// Timestamp of search
    /// </summary>
    public DateTime SearchedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// A product listing found from an external source
/// </summary>
public class ProductSourceDto
{
    /// <summary>
    /// Source name (e.g., "eBay", "Deepdiscount", "Caboose Hobbies")
    /// </summary>
    public string SourceName { get; set; } = string.Empty;

    /// <summary>
    /// Source type: Auction, FixedPrice, Classified, Retailer, Forum
    /// </summary>
    public string SourceType { get; set; } = string.Empty;

    /// <summary>
    /// Direct URL to the product listing
    /// </summary>
    public string ProductUrl { get; set; } = string.Empty;

    /// <summary>
    /// Product title/name from the source
    /// </summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Price from this source
    /// </summary>
    public decimal Price { get; set; }

    /// <summary>
    /// Currency code (USD, EUR, etc.)
    /// </summary>
    public string Currency { get; set; } = "USD";

    /// <summary>
    /// Condition of the product (New, Used, Refurbished, For Parts, etc.)
    /// </summary>
    public string? Condition { get; set; }

    /// <summary>
    /// Whether item is currently in stock/available
    /// </summary>
    public bool InStock { get; set; } = true;

    /// <summary>
    /// Product image URL
    /// </summary>
    public string? ImageUrl { get; set; }

    /// <summary>
    /// Shipping cost (if available and separate from price)
    /// </summary>
    public decimal? ShippingCost { get; set; }

    /// <summary>
    /// Shipping information text
    /// </summary>
    public string? ShippingInfo { get; set; }

    /// <summary>
    /// Seller name/username
    /// </summary>
    public string? SellerName { get; set; }

    /// <summary>
    /// Seller rating (0-5 scale)
    /// </summary>
    public decimal? SellerRating { get; set; }

    /// <summary>
    /// Number of seller feedback/reviews
    /// </summary>
    public int? SellerFeedbackCount { get; set; }

    /// <summary>
    /// Quantity available for purchase
    /// </summary>
    public int? QuantityAvailable { get; set; }

    /// <summary>
    /// When this listing expires/ends (for auctions)
    /// </summary>
    public DateTime? ListingEndDate { get; set; }

    /// <summary>
    /// Whether this is an affiliate/sponsored listing
    /// </summary>
    public bool IsAffiliate { get; set; }

    /// <summary>
    /// Affiliate program affiliate link (if applicable)
    /// </summary>
    public string? AffiliateUrl { get; set; }

    /// <summary>
    /// Relevance score (0-100) for matching search query
    /// </summary>
    public int RelevanceScore { get; set; }

    /// <summary>
    /// When this data was fetched
    /// </summary>
    public DateTime FetchedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Known retailer/source in the system
/// </summary>
public class KnownRetailerDto
{
    /// <summary>
    /// Retailer name
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Retailer website URL
    /// </summary>
    public string WebsiteUrl { get; set; } = string.Empty;

    /// <summary>
    /// Search URL template (e.g., "https://example.com/search?q={query}")
    /// </summary>
    public string? SearchUrlTemplate { get; set; }

    /// <summary>
    /// Retailer logo URL
    /// </summary>
    public string? LogoUrl { get; set; }

    /// <summary>
    /// Types of products they specialize in
    /// </summary>
    public string[] SpecializedIn { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Retailer description
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Whether they have online inventory
    /// </summary>
    public bool HasOnlineInventory { get; set; }

    /// <summary>
    /// Whether they offer pre-orders
    /// </summary>
    public bool OffersPreorders { get; set; }

    /// <summary>
    /// Contact information
    /// </summary>
    public string? ContactInfo { get; set; }
}
