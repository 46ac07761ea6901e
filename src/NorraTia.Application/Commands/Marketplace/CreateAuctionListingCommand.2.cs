using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Marketplace;

/// <summary>
/// Command to create a new auction listing on the marketplace.
/// </summary>
public class CreateAuctionListingCommand : ICommand<Result<CreateAuctionListingResult>>
{
    /// <summary>
    /// The organization creating the listing.
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// The rolling stock item being listed.
    /// </summary>
    public Guid RollingStockId { get; set; }

    /// <summary>
    /// The user creating the listing (must be a member of the organization).
    /// </summary>
    public Guid SellerId { get; set; }

    /// <summary>
    /// Listing title.
    /// </summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Listing description.
    /// </summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Starting bid in cents.
    /// </summary>
    public int StartingBidCents { get; set; }

    /// <summary>
    /// Reserve price in cents (minimum required to win). Null for no reserve.
    /// </summary>
    public int? ReservePriceCents { get; set; }

    /// <summary>
    /// Buy it now price in cents. Null to disable instant buy.
    /// </summary>
    public int? BuyItNowPriceCents { get; set; }

    /// <summary>
    /// Bid increment in cents.
    /// </summary>
    public int? BidIncrementCents { get; set; }

    /// <summary>
    /// Auction duration in days.
    /// </summary>
    public int DurationDays { get; set; } = 7;

    /// <summary>
    /// Whether to enable anti-snipe extension.
    /// </summary>
    public bool EnableAntiSnipe { get; set; } = true;

    /// <summary>
    /// Minutes before close that triggers anti-snipe extension.
    /// </summary>
    public int AntiSnipeMinutes { get; set; } = 5;

    /// <summary>
    /// Shipping location.
    /// </summary>
    public string? Location { get; set; }

    /// <summary>
    /// Shipping price in cents.
    /// </summary>
    public int? ShippingPriceCents { get; set; }

    /// <summary>
    /// Shipping destinations.
    /// </summary>
    public string? ShipsTo { get; set; }

    /// <summary>
    /// If true, publish immediately after creation.
    /// </summary>
    public bool PublishImmediately { get; set; }
}

/// <summary>
/// Result of creating an auction listing.
/// </summary>
public class CreateAuctionListingResult
{
    /// <summary>
    /// Success decides which fields are set: ListingId, PublicId and AuctionEndsAt only on success,
    /// ErrorMessage only on failure.
    /// </summary>
    public bool Success { get; set; }
    public Guid? ListingId { get; set; }
    public string? PublicId { get; set; }
    public DateTime? AuctionEndsAt { get; set; }
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// AuctionEndsAt is supplied by the caller rather than computed here, so it must already
    /// reflect DurationDays.
    /// </summary>
    public static CreateAuctionListingResult Succeeded(Guid listingId, string publicId, DateTime auctionEndsAt)
    {
        return new CreateAuctionListingResult
        {
            Success = true,
            ListingId = listingId,
            PublicId = publicId,
            AuctionEndsAt = auctionEndsAt
        };
    }

    /// <summary>
    /// Leaves ListingId, PublicId and AuctionEndsAt null, so callers must check Success before
    /// reading them.
    /// </summary>
    public static CreateAuctionListingResult Failed(string error)
    {
        return new CreateAuctionListingResult
        {
            Success = false,
            ErrorMessage = error
        };
    }
}
