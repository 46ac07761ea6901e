/*
 * Carries the data for creating a marketplace listing as a command whose result reports success,
 * the new listing ID or an error message, and exposes an operation code picked from the listing
 * type.
 */
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Marketplace;

/// <summary>
/// Command to create a new marketplace listing.
/// </summary>
public class CreateMarketplaceListingCommand : ICommand<CreateMarketplaceListingResult>, ITrackedCommand
{
    public Guid RollingStockId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Price in whole cents, so 1250 stands for 12.50.
    /// </summary>
    public int AskingPriceCents { get; set; }
    public bool PriceNegotiable { get; set; }
    public ListingType Type { get; set; }
    public bool PublishNow { get; set; }
    public ShippingOptions ShippingOptions { get; set; } = new();

    /// <summary>
    /// Only the Auction type yields the auction code; every other listing type yields the create
    /// code.
    /// </summary>
    public string OperationCode => Type == ListingType.Auction ? "MKT_AUCTION" : "MKT_CREATE";
}

/// <summary>
/// Result of creating a marketplace listing.
/// </summary>
public class CreateMarketplaceListingResult
{
    public bool Success { get; set; }
    public Guid? ListingId { get; set; }
    public string? ErrorMessage { get; set; }
    public bool FeatureNotAvailable { get; set; }
    public string? SuggestedUpgradeTier { get; set; }
}
