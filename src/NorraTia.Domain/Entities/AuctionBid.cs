using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// A single bid placed against an auction-format marketplace listing.
/// Supports both simple bids (fixed amount) and proxy bids (maximum amount
/// with auto-increment).
/// </summary>
public class AuctionBid : BaseEntity, ITenantEntity
{
    // ============================================
    // TENANT & ISOLATION
    // ============================================

    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;

    // ============================================
    // BIDDING CONTEXT
    // ============================================

    public Guid ListingId { get; private set; }
    public virtual MarketplaceListing Listing { get; private set; } = null!;

    /// <summary>
    /// The current bidder. Nullable is not allowed — every bid must
    /// belong to a user, which provides the audit trail.
    /// </summary>
    public Guid BidderId { get; private set; }
    public virtual Identity.ApplicationUser Bidder { get; private set; } = null!;

    // ============================================
    // BID DETAILS
    // ============================================

    /// <summary>Bid amount in cents.</summary>
    public int BidAmountCents { get; private set; }

    /// <summary>
    /// Maximum bid amount for proxy bidding (optional).
    /// </summary>
    public int? MaxBidAmountCents { get; private set; }

    /// <summary>Current bid status.</summary>
    public BidStatus Status { get; private set; }

    /// <summary>
    /// Whether this bid is currently the winning bid (highest bidder
    /// for the listing at this moment). Reset when outbid.
    /// </summary>
    public bool IsWinningBid { get; private set; }

    /// <summary>Whether this bid is a proxy bid.</summary>
    public bool IsProxyBid { get; private set; }

    /// <summary>IP address of the bidder, for fraud analysis.</summary>
    public string? IpAddress { get; private set; }

    /// <summary>User agent of the bidder's browser, for fraud analysis.</summary>
    public string? UserAgent { get; private set; }

    public DateTime? PreviousBidAt { get; private set; }

    /// <summary>
    /// Previous bid amount in cents, for proxy bidding recalculation.
    /// </summary>
    public int? PreviousBidAmountCents { get; private set; }

    // ============================================
    // COMPUTED PROPERTIES
    // ============================================

    /// <summary>Current bid amount in dollars.</summary>
    public decimal BidAmount => BidAmountCents / 100.00m;

    /// <summary>Maximum bid amount in dollars, or null if simple bid.</summary>
    public decimal? MaxBidAmount => MaxBidAmountCents.HasValue
        ? MaxBidAmountCents.Value / 100.00m
        : null;

    // ============================================
    // CONSTRUCTOR
    // ============================================

    private AuctionBid() { }

    // ============================================
    // FACTORY METHODS
    // ============================================

    public static AuctionBid Create(
        Guid organizationId,
        Guid listingId,
        Guid bidderId,
        int bidAmountCents,
        int? maxBidAmountCents = null,
        string? ipAddress = null,
        string? userAgent = null)
    {
        // A bid of zero or less is rejected outright; the proxy-bid factory below has no such
        // check.
        if (bidAmountCents <= 0)
            throw new ArgumentException("Bid amount must be positive", nameof(bidAmountCents));

        // A max equal to the bid is allowed, so a proxy ceiling of exactly the placed amount is
        // valid. Example: bid 5000, max 4999 throws; max 5000 passes.
        if (maxBidAmountCents.HasValue && maxBidAmountCents.Value < bidAmountCents)
            throw new ArgumentException("Max bid must be greater than or equal to bid amount", nameof(maxBidAmountCents));

        // Starts as not winning and not proxy even when a max is given; another step has to call
        // SetAsWinningBid, and MaxBidAmountCents alone does not make IsProxyBid true.
        var bid = new AuctionBid
        {
            OrganizationId = organizationId,
            ListingId = listingId,
            BidderId = bidderId,
            BidAmountCents = bidAmountCents,
            MaxBidAmountCents = maxBidAmountCents,
            Status = BidStatus.Active,
            IsWinningBid = false,
            IsProxyBid = false,
            IpAddress = ipAddress,
            UserAgent = userAgent,
            CreatedAt = DateTime.UtcNow
        };

        // The event is raised before the bid is persisted, so handlers receive an entity that may
        // not have a stored Id yet.
        bid.AddDomainEvent(new BidPlacedEvent(bid));
        return bid;
    }

    /// <summary>
    /// Creates a proxy bid (automatic bid placed on the bidder's behalf).
    /// </summary>
    public static AuctionBid CreateProxyBid(
        Guid organizationId,
        Guid listingId,
        Guid bidderId,
        int bidAmountCents,
        int? previousBidAmountCents = null,
        DateTime? previousBidAt = null)
    {
        // Proxy bids are created already winning and carry no max, IP or user agent; the previous
        // amount and time record the bid it replaces for recalculation.
        var bid = new AuctionBid
        {
            OrganizationId = organizationId,
            ListingId = listingId,
            BidderId = bidderId,
            BidAmountCents = bidAmountCents,
            Status = BidStatus.Active,
            IsWinningBid = true,
            IsProxyBid = true,
            PreviousBidAmountCents = previousBidAmountCents,
            PreviousBidAt = previousBidAt,
            CreatedAt = DateTime.UtcNow
        };

        bid.AddDomainEvent(new BidPlacedEvent(bid));
        return bid;
    }

    // ============================================
    // DOMAIN METHODS
    // ============================================

    public void SetAsWinningBid()
    {
        // Sets no status and raises no event, and does not check Status, so a non-active bid can
        // be flagged winning.
        IsWinningBid = true;
        UpdatedAt = DateTime.UtcNow;
    }

    public void MarkAsOutbid()
    {
        // Only an active bid can be outbid; for any other status this is a silent no-op, so
        // repeated calls raise at most one BidOutbidEvent.
        if (Status != BidStatus.Active) return;

        Status = BidStatus.Outbid;
        IsWinningBid = false;
        UpdatedAt = DateTime.UtcNow;
        AddDomainEvent(new BidOutbidEvent(this));
    }

    public void MarkAsWon()
    {
        // Checks only the winning flag, not Status, so a bid can be marked won whatever its
        // current status.
        if (!IsWinningBid)
            throw new InvalidOperationException("Only winning bids can be marked as won");

        Status = BidStatus.Won;
        UpdatedAt = DateTime.UtcNow;
        AddDomainEvent(new BidWonEvent(this));
    }

    public void MarkAsCancelled()
    {
        // No status guard and no event: a bid in any state, including Won, can be moved to
        // Cancelled.
        Status = BidStatus.Cancelled;
        IsWinningBid = false;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Retract(string reason)
    {
        // Unlike MarkAsOutbid, a non-active bid throws here instead of being ignored.
        if (Status != BidStatus.Active)
            throw new InvalidOperationException("Only active bids can be retracted");

        Status = BidStatus.Retracted;
        IsWinningBid = false;
        UpdatedAt = DateTime.UtcNow;
        AddDomainEvent(new BidRetractedEvent(this, reason));
    }
}

// ============================================
// DOMAIN EVENTS
// ============================================

public class BidPlacedEvent : IDomainEvent
{
    public AuctionBid Bid { get; }
    public DateTime OccurredAt { get; }

    public BidPlacedEvent(AuctionBid bid)
    {
        Bid = bid;
        OccurredAt = DateTime.UtcNow;
    }
}

public class BidOutbidEvent : IDomainEvent
{
    public AuctionBid Bid { get; }
    public DateTime OccurredAt { get; }

    public BidOutbidEvent(AuctionBid bid)
    {
        Bid = bid;
        OccurredAt = DateTime.UtcNow;
    }
}

public class BidWonEvent : IDomainEvent
{
    public AuctionBid Bid { get; }
    public DateTime OccurredAt { get; }

    public BidWonEvent(AuctionBid bid)
    {
        Bid = bid;
        OccurredAt = DateTime.UtcNow;
    }
}

public class BidRetractedEvent : IDomainEvent
{
    public AuctionBid Bid { get; }
    public string Reason { get; }
    public DateTime OccurredAt { get; }

    public BidRetractedEvent(AuctionBid bid, string reason)
    {
        Bid = bid;
        Reason = reason;
        OccurredAt = DateTime.UtcNow;
    }
}
