using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using NorraTia.Application.DTOs.Wishlist;
using NorraTia.Application.Interfaces;

namespace NorraTia.Application.Commands.Wishlist;

/// <summary>
/// Command to generate product recommendations for wishlist using real eBay marketplace listings
/// </summary>
public class GenerateRealProductRecommendationsCommand : ICommand<Result<GenerateWishlistRecommendationsResultDto>>, ITrackedCommand
{
    /// <summary>Gets the operation code for usage tracking</summary>
    public string OperationCode => "WISH_REAL_RECO";

    /// <summary>Gets or sets the organization ID</summary>
    public Guid OrganizationId { get; set; }

    /// <summary>Gets or sets the ship to country for filtering</summary>
    public string? ShipToCountry { get; set; }

    /// <summary>Gets or sets the scale filter (e.g., "HO", "N", "O", "Z")</summary>
    public string? Scale { get; set; }

    /// <summary>Gets or sets the era filter (e.g., "Golden Era (1950-1969)")</summary>
    public string? Era { get; set; }

    /// <summary>Gets or sets the maximum price per item</summary>
    public decimal? MaxPricePerItem { get; set; }

    /// <summary>Gets or sets the total budget limit</summary>
    public decimal? TotalBudget { get; set; }

    /// <summary>Gets or sets the maximum number of recommendations</summary>
    public int MaxRecommendations { get; set; } = 10;

    /// <summary>Gets or sets the recommendation focus</summary>
    public RecommendationFocus Focus { get; set; }

    /// <summary>Gets or sets the item type filter (RollingStock or TrackMaterial)</summary>
    public RecommendationItemType ItemType { get; set; }

    /// <summary>Gets or sets the preferred manufacturers to search (e.g., Athearn, Proto 2000, Atlas)</summary>
    public List<string> PreferredManufacturers { get; set; } = new();

    /// <summary>Gets or sets the preferred road names to search (e.g., Santa Fe, Union Pacific)</summary>
    public List<string> PreferredRoadNames { get; set; } = new();

    /// <summary>Gets or sets the minimum item condition (Mint, Excellent, Good, Fair)</summary>
    public string? MinCondition { get; set; }

    /// <summary>Gets or sets a value indicating whether only Buy It Now items should be considered</summary>
    public bool BuyItNowOnly { get; set; } = true;

    /// <summary>Gets or sets the eBay marketplace to search (default: EBAY_US)</summary>
    public string EbayMarketplace { get; set; } = "EBAY_US";
}
