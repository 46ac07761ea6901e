/*
 * Holds the input for placing a bid on an auction listing and the result shape returned for it.
 * Amounts are whole cents in int fields. The result's static factories build three outcomes: an
 * accepted bid, a bid that is stored but already outbid by a proxy, and a failure carrying only an
 * error message.
 */
using NorraTia.SharedKernel;
using NorraTia.Application.Common;

namespace NorraTia.Application.Commands.Marketplace;

/// <summary>
/// Places a bid on an auction listing.
/// </summary>
public class PlaceBidCommand : ICommand<Result<PlaceBidResult>>
{
    public Guid OrganizationId { get; set; }
    public Guid ListingId { get; set; }
    public Guid BidderId { get; set; }
    public int BidAmountCents { get; set; }
    public int? MaxBidAmountCents { get; set; }
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }
}

/// <summary>
/// Result of placing a bid.
/// </summary>
public class PlaceBidResult
{
    public bool Success { get; set; }
    public Guid? BidId { get; set; }
    public string? ErrorMessage { get; set; }
    public bool IsWinningBid { get; set; }
    public int? CurrentHighBidCents { get; set; }
    public bool WasOutbidByProxy { get; set; }
    public int? MinimumNextBidCents { get; set; }
    public int BidCount { get; set; }
    public TimeSpan? TimeRemaining { get; set; }
    public bool AuctionExtended { get; set; }

    /// <summary>
    /// Success is true and the passed values are copied in. auctionExtended defaults to false, and
    /// timeRemaining may be null.
    /// </summary>
    public static PlaceBidResult Succeeded(
        Guid bidId,
        bool isWinning,
        int currentHighBid,
        int minimumNextBid,
        int bidCount,
        TimeSpan? timeRemaining,
        bool auctionExtended = false)
    {
        return new PlaceBidResult
        {
            Success = true,
            BidId = bidId,
            IsWinningBid = isWinning,
            CurrentHighBidCents = currentHighBid,
            MinimumNextBidCents = minimumNextBid,
            BidCount = bidCount,
            TimeRemaining = timeRemaining,
            AuctionExtended = auctionExtended
        };
    }

    /// <summary>
    /// This outcome still reports Success true with a BidId. IsWinningBid is false and
    /// WasOutbidByProxy is true. TimeRemaining and AuctionExtended keep their defaults, null and
    /// false.
    /// </summary>
    public static PlaceBidResult OutbidByProxy(
        Guid bidId,
        int currentHighBid,
        int minimumNextBid,
        int bidCount)
    {
        return new PlaceBidResult
        {
            Success = true,
            BidId = bidId,
            IsWinningBid = false,
            WasOutbidByProxy = true,
            CurrentHighBidCents = currentHighBid,
            MinimumNextBidCents = minimumNextBid,
            BidCount = bidCount
        };
    }

    /// <summary>
    /// Only Success and ErrorMessage are set. BidId and the cent fields stay null, and BidCount
    /// stays 0.
    /// </summary>
    public static PlaceBidResult Failed(string error)
    {
        return new PlaceBidResult
        {
            Success = false,
            ErrorMessage = error
        };
    }
}
