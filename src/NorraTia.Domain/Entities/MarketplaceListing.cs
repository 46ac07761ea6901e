/*
 * Models a tenant-owned listing that offers one rolling-stock item for sale, either at a fixed
 * asking price or by auction, with all money held as integer cents and decimal views derived by
 * dividing by 100. The factories Create and CreateAuction are the only public way to build one,
 * and both start it in Draft. Publish moves a draft to Active, and bids, Buy It Now and sales are
 * accepted only while the listing is Active. MarkAsSold is the single path to Sold:
 * ProcessBuyItNow and a successful EndAuction both go through it, so its Active check and sold
 * event apply to them too. Each state change sets UpdatedAt and may queue domain events on the
 * entity, which are defined at the end of the file.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using NorraTia.Domain.Identity;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Marketplace listing for selling rolling stock
/// </summary>
public class MarketplaceListing : BaseEntity, ITenantEntity
{
    // Tenant
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;

    // Core Properties
    public Guid RollingStockId { get; private set; }
    public virtual RollingStock RollingStock { get; private set; } = null!;

    public Guid SellerId { get; private set; }
    public virtual ApplicationUser Seller { get; private set; } = null!;
    /// <summary>
    /// Computed from SellerId on each read, so it holds no separate stored value and cannot differ
    /// from the seller.
    /// </summary>
    public Guid UserId => SellerId; // Alias

    /// <summary>
    /// Moves Draft to Active through Publish, then to Sold, Expired or Cancelled; most mutators
    /// check this value before changing anything.
    /// </summary>
    public ListingStatus Status { get; private set; }

    // Listing Basics
    public string Title { get; private set; } = string.Empty;

    public string Description { get; private set; } = string.Empty;

    // Asking Price in CENTS
    public int AskingPriceCents { get; private set; }
    public bool PriceNegotiable { get; private set; }

    /// <summary>
    /// Asking price as decimal
    /// </summary>
    public decimal Price => AskingPriceCents / 100m;

    public ListingType Type { get; private set; }

    // Timeline
    public DateTime? ActiveFrom { get; private set; }
    public DateTime? ExpiresAt { get; private set; }
    public DateTime? SoldAt { get; private set; }

    // Sale (in CENTS)
    public int? SalePriceCents { get; private set; }
    public Guid? BuyerId { get; private set; }
    public virtual ApplicationUser? Buyer { get; private set; }
    public string? StripePaymentIntentId { get; private set; }

    // Location
    public string? Location { get; private set; }

    // Condition
    public ItemCondition? Condition { get; private set; }

    // Offers and shipping
    public bool AllowOffers { get; private set; }
    public int? MinimumOfferAmountCents { get; private set; }
    /// <summary>
    /// A null cents value gives a null result, and a set value is divided exactly, so 1999 cents
    /// reads as 19.99.
    /// </summary>
    public decimal? MinimumOfferAmount => MinimumOfferAmountCents / 100m;
    public int? ShippingPriceCents { get; private set; }
    public decimal? ShippingPrice => ShippingPriceCents / 100m;
    public string? ShipsTo { get; private set; }
    /// <summary>
    /// Kept apart from ShippingPriceCents and ShipsTo; UpdateShippingOptions replaces the whole
    /// object rather than merging fields into it.
    /// </summary>
    public ShippingOptions ShippingOptions { get; private set; } = new();

    // Returns
    public bool AcceptsReturns { get; private set; }
    public int? ReturnPeriodDays { get; private set; }

    // Tags
    public List<string> Tags { get; private set; } = new();

    // Engagement (keep all)
    public int ViewCount { get; private set; }
    /// <summary>
    /// RemoveWatcher only decrements above zero, so this count does not go negative through the
    /// methods here.
    /// </summary>
    public int WatcherCount { get; private set; }
    public bool IsFeatured { get; private set; }

    // Marketing
    public bool IsPromoted { get; private set; }

    // Metadata
    public new Dictionary<string, object> Metadata { get; private set; } = new();

    // Navigation
    public virtual ICollection<MarketplaceOffer> Offers { get; private set; } = new List<MarketplaceOffer>();
    public virtual ICollection<Photo> Photos { get; private set; } = new List<Photo>();

    // ============================================
    // AUCTION-SPECIFIC PROPERTIES
    // ============================================

    /// <summary>
    /// Reserve price in cents (minimum acceptable bid)
    /// If null, no reserve price (any bid is acceptable)
    /// </summary>
    public int? ReservePriceCents { get; private set; }
    public decimal? ReservePrice => ReservePriceCents / 100m;

    /// <summary>
    /// Whether the reserve price has been met
    /// </summary>
    public bool ReserveMet { get; private set; }

    /// <summary>
    /// Current highest bid in cents
    /// </summary>
    public int? CurrentBidCents { get; private set; }
    public decimal? CurrentBid => CurrentBidCents / 100m;

    /// <summary>
    /// User ID of the current highest bidder
    /// </summary>
    public Guid? CurrentBidderId { get; private set; }
    public virtual ApplicationUser? CurrentBidder { get; private set; }

    /// <summary>
    /// Total number of bids placed
    /// </summary>
    public int BidCount { get; private set; }

    /// <summary>
    /// Minimum bid increment in cents
    /// </summary>
    public int? BidIncrementCents { get; private set; }
    public decimal? BidIncrement => BidIncrementCents / 100m;

    /// <summary>
    /// Auction starting bid in cents
    /// </summary>
    public int? StartingBidCents { get; private set; }
    public decimal? StartingBid => StartingBidCents / 100m;

    /// <summary>
    /// Buy It Now price for immediate purchase during auction
    /// If null, no buy it now option
    /// </summary>
    public int? BuyItNowPriceCents { get; private set; }
    public decimal? BuyItNowPrice => BuyItNowPriceCents / 100m;

    /// <summary>
    /// Whether Buy It Now is available and hasn't been used yet
    /// </summary>
    public bool BuyItNowAvailable { get; private set; }

    /// <summary>
    /// Auction end time (replaces ExpiresAt for auctions)
    /// </summary>
    public DateTime? AuctionEndsAt { get; private set; }

    /// <summary>
    /// Whether to automatically extend auction if bid is placed near end
    /// </summary>
    public bool EnableAntiSnipe { get; private set; } = false;

    /// <summary>
    /// Minutes to extend auction when bid is placed near end
    /// </summary>
    public int AntiSnipeMinutes { get; private set; } = 5;

    /// <summary>
    /// Number of times auction has been extended
    /// </summary>
    public int AntiSnipeExtensions { get; private set; }

    /// <summary>
    /// Last bid timestamp
    /// </summary>
    public DateTime? LastBidAt { get; private set; }

    // Navigation
    public virtual ICollection<AuctionBid> Bids { get; private set; } = new List<AuctionBid>();

    // ============================================
    // AUCTION METHODS
    // ============================================

    /// <summary>
    /// Create auction listing
    /// </summary>
    public static MarketplaceListing CreateAuction(
        Guid organizationId,
        Guid rollingStockId,
        Guid sellerId,
        string title,
        string description,
        int startingBidCents,
        DateTime auctionEndsAt,
        int? reservePriceCents = null,
        int? buyItNowPriceCents = null,
        int? bidIncrementCents = null,
        bool enableAntiSnipe = true,
        int antiSnipeMinutes = 5)
    {
        // Every check runs before any state is built, so a failed check throws without creating a
        // listing or queuing an event.
        if (string.IsNullOrWhiteSpace(title))
            throw new ArgumentException("Title is required", nameof(title));

        // Zero is allowed, so an auction may open at no starting bid, unlike Create, which demands
        // a positive price.
        if (startingBidCents < 0)
            throw new ArgumentException("Starting bid cannot be negative", nameof(startingBidCents));

        // DateTime comparison ignores Kind, so the end time is read as if it were UTC; a local
        // time would shift the real end by the zone offset.
        if (auctionEndsAt <= DateTime.UtcNow)
            throw new ArgumentException("Auction end time must be in the future", nameof(auctionEndsAt));

        // A reserve equal to the starting bid passes, while Buy It Now must be strictly higher:
        // with a 1000 cent start, a 1000 reserve is accepted but a 1000 Buy It Now throws.
        if (reservePriceCents.HasValue && reservePriceCents.Value < startingBidCents)
            throw new ArgumentException("Reserve price must be greater than or equal to starting bid", nameof(reservePriceCents));

        if (buyItNowPriceCents.HasValue && buyItNowPriceCents.Value <= startingBidCents)
            throw new ArgumentException("Buy It Now price must be greater than starting bid", nameof(buyItNowPriceCents));

        // The new auction is Draft, so ProcessBid rejects bids until Publish makes it Active.
        var listing = new MarketplaceListing
        {
            OrganizationId = organizationId,
            RollingStockId = rollingStockId,
            SellerId = sellerId,
            Title = title,
            Description = description,
            Type = ListingType.Auction,
            Status = ListingStatus.Draft,

            // Set starting bid as both starting bid and current minimum
            AskingPriceCents = startingBidCents, // For auction, asking price = starting bid
            StartingBidCents = startingBidCents,

            // Auction timing
            AuctionEndsAt = auctionEndsAt,
            ExpiresAt = auctionEndsAt, // Use ExpiresAt as backup

            // Optional features
            ReservePriceCents = reservePriceCents,
            ReserveMet = !reservePriceCents.HasValue, // Met if no reserve

            BuyItNowPriceCents = buyItNowPriceCents,
            BuyItNowAvailable = buyItNowPriceCents.HasValue, // Available if price set

            // Bid settings
            BidIncrementCents = bidIncrementCents ?? CalculateDefaultBidIncrement(startingBidCents),
            EnableAntiSnipe = enableAntiSnipe,
            AntiSnipeMinutes = antiSnipeMinutes,

            BidCount = 0,
            CreatedAt = DateTime.UtcNow
        };

        // The event is only queued on the entity here, and nothing in this class dispatches it.
        listing.AddDomainEvent(new MarketplaceListingCreatedEvent(listing));
        return listing;
    }

    /// <summary>
    /// Configure auction settings
    /// </summary>
    public void ConfigureAuction(
        int? reservePriceCents = null,
        int? buyItNowPriceCents = null,
        int? bidIncrementCents = null,
        bool? enableAntiSnipe = null,
        int? antiSnipeMinutes = null)
    {
        if (this.Type != ListingType.Auction)
            throw new InvalidOperationException("Cannot configure auction settings on non-auction listing");

        // Settings are frozen once published, which keeps bidders from seeing the reserve or
        // increment change while bidding runs.
        if (this.Status != ListingStatus.Draft)
            throw new InvalidOperationException("Cannot modify auction settings after publishing");

        if (reservePriceCents.HasValue)
        {
            ReservePriceCents = reservePriceCents;
            // This branch runs only when a reserve was passed, so ReserveMet always becomes false
            // here; a null argument leaves any existing reserve untouched, so this method cannot
            // remove one.
            ReserveMet = !reservePriceCents.HasValue; // Not met once a reserve is set
        }

        if (buyItNowPriceCents.HasValue)
        {
            BuyItNowPriceCents = buyItNowPriceCents;
            // Unlike CreateAuction, the new price is not compared with the starting bid here.
            BuyItNowAvailable = true; // Available if set
        }

        if (bidIncrementCents.HasValue)
            BidIncrementCents = bidIncrementCents;

        if (enableAntiSnipe.HasValue)
            EnableAntiSnipe = enableAntiSnipe.Value;

        if (antiSnipeMinutes.HasValue)
            AntiSnipeMinutes = antiSnipeMinutes.Value;

        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Get minimum next bid amount in cents
    /// </summary>
    public int GetMinimumNextBidCents()
    {
        if (Type != ListingType.Auction)
            throw new InvalidOperationException("Not an auction listing");

        // No bid yet means the opening bid must equal the starting bid; a listing built by Create
        // with an auction type has no starting bid, so its minimum is zero.
        if (CurrentBidCents == null)
            return StartingBidCents ?? 0;

        // CreateAuction always stores an increment, so the fallback applies mainly to auctions
        // built another way. Example: current bid 1200 with no stored increment falls in the
        // under-1500 band, giving 100, so the next bid must be at least 1300.
        var increment = BidIncrementCents ?? CalculateDefaultBidIncrement(CurrentBidCents.Value);
        return CurrentBidCents.Value + increment;
    }

    /// <summary>
    /// Process a new bid
    /// </summary>
    public void ProcessBid(Guid bidderId, int bidAmountCents)
    {
        // Validation
        if (Type != ListingType.Auction)
            throw new InvalidOperationException("Cannot bid on non-auction listing");

        // Checked before the end time, so a draft or finished listing reports "not active" even
        // after its end time has passed.
        if (Status != ListingStatus.Active)
            throw new InvalidOperationException("Auction is not active");

        // A listing with no end time gives a false comparison here, so this check does not stop
        // bids on it.
        if (DateTime.UtcNow >= AuctionEndsAt)
            throw new InvalidOperationException("Auction has ended");

        // Compared against the seller only; nothing here checks whether the bidder already holds
        // the current high bid.
        if (bidderId == SellerId)
            throw new InvalidOperationException("Seller cannot bid on their own auction");

        // Check minimum bid
        var minimumBid = GetMinimumNextBidCents();
        // The message formats cents as currency, so a minimum of 1300 reads as $13.00.
        if (bidAmountCents < minimumBid)
            throw new InvalidOperationException($"Bid must be at least ${minimumBid / 100m:N2}");

        // Update current bid
        CurrentBidCents = bidAmountCents;
        // Only the latest high bid and bidder are kept on the listing; earlier amounts are not
        // stored in these fields.
        CurrentBidderId = bidderId;
        BidCount++;
        LastBidAt = DateTime.UtcNow;

        // Check if reserve is met
        if (ReservePriceCents.HasValue && bidAmountCents >= ReservePriceCents.Value)
        {
            // Set once the reserve is reached and never reset by a later bid, so EndAuction can
            // rely on it.
            ReserveMet = true;
        }

        // Disable Buy It Now after first bid
        if (BidCount == 1)
        {
            // Because bid count rises only through this method, Buy It Now closes on the first
            // accepted bid and stays closed.
            BuyItNowAvailable = false;
        }

        // Anti-snipe: Extend auction if bid placed near end
        if (EnableAntiSnipe && AuctionEndsAt.HasValue)
        {
            var timeUntilEnd = AuctionEndsAt.Value - DateTime.UtcNow;
            // The end time is already known to be later than now, so the gap is positive. Example:
            // ends at 12:00, bid at 11:57 with 5 minutes set, gap 3 is at most 5, so the end
            // becomes 12:02, measured from now rather than added to the old end.
            if (timeUntilEnd.TotalMinutes <= AntiSnipeMinutes)
            {
                // Extend auction
                AuctionEndsAt = DateTime.UtcNow.AddMinutes(AntiSnipeMinutes);
                // ExpiresAt is kept equal to the auction end so code reading either field sees the
                // same deadline.
                ExpiresAt = AuctionEndsAt;
                AntiSnipeExtensions++;

                // Queued before the bid event, so handlers receive the extension first, then the
                // bid.
                AddDomainEvent(new AuctionExtendedEvent(this, AntiSnipeMinutes));
            }
        }

        UpdatedAt = DateTime.UtcNow;
        // Raised on every accepted bid, whether or not the end time moved.
        AddDomainEvent(new AuctionBidReceivedEvent(this, bidderId, bidAmountCents));
    }

    /// <summary>
    /// Process Buy It Now purchase
    /// </summary>
    public void ProcessBuyItNow(Guid buyerId)
    {
        if (Type != ListingType.Auction)
            throw new InvalidOperationException("Not an auction listing");

        // The available flag covers the post-bid lock, and the price check ensures there is an
        // amount to sell at.
        if (!BuyItNowAvailable || !BuyItNowPriceCents.HasValue)
            throw new InvalidOperationException("Buy It Now is not available");

        if (Status != ListingStatus.Active)
            throw new InvalidOperationException("Auction is not active");

        // After these checks MarkAsSold runs with the Buy It Now price and no payment intent,
        // repeats its own Active check, and raises the sold event.
        if (buyerId == SellerId)
            throw new InvalidOperationException("Seller cannot buy their own item");

        // Complete the sale
        MarkAsSold(buyerId, BuyItNowPriceCents.Value);
    }

    /// <summary>
    /// End auction and determine winner
    /// </summary>
    public void EndAuction()
    {
        if (Type != ListingType.Auction)
            throw new InvalidOperationException("Not an auction listing");

        if (Status != ListingStatus.Active)
            throw new InvalidOperationException("Auction is not active");

        if (DateTime.UtcNow < AuctionEndsAt)
            throw new InvalidOperationException("Auction has not ended yet");

        // Determine if auction was successful
        bool auctionSuccessful = CurrentBidderId.HasValue &&
                                CurrentBidCents.HasValue &&
                                ReserveMet;

        // A sale needs a high bidder, a bid amount and a met reserve; with no reserve ReserveMet
        // was already true at creation, so any bid wins.
        if (auctionSuccessful)
        {
            // Mark as sold to highest bidder
            MarkAsSold(CurrentBidderId!.Value, CurrentBidCents!.Value);

            // MarkAsSold has already queued its sold event, so handlers see the sold event before
            // this ended event; the bidder fields are read after the sale and still hold the
            // winning values.
            AddDomainEvent(new AuctionEndedEvent(
                this,
                wasSuccessful: true,
                winnerId: CurrentBidderId.Value,
                winningBidCents: CurrentBidCents.Value
            ));
        }
        else
        {
            // Auction ended without sale
            Status = ListingStatus.Expired;
            // Expires the listing directly rather than through MarkAsExpired, whose Active check
            // would have passed anyway.
            UpdatedAt = DateTime.UtcNow;

            // The failed outcome is still reported, with null winner and amount, whether there
            // were no bids or the reserve was unmet.
            AddDomainEvent(new AuctionEndedEvent(
                this,
                wasSuccessful: false,
                winnerId: null,
                winningBidCents: null
            ));
        }
    }

    /// <summary>
    /// Check if auction is ending soon
    /// </summary>
    public bool IsEndingSoon(int minutesThreshold = 60)
    {
        if (Type != ListingType.Auction || Status != ListingStatus.Active)
            return false;

        if (!AuctionEndsAt.HasValue)
            return false;

        var timeRemaining = AuctionEndsAt.Value - DateTime.UtcNow;
        // True only inside the window: with a 60 minute threshold, 45 minutes left returns true,
        // while an already ended auction returns false because remaining time is not positive.
        return timeRemaining.TotalMinutes <= minutesThreshold && timeRemaining.TotalMinutes > 0;
    }

    /// <summary>
    /// Get time remaining in auction
    /// </summary>
    public TimeSpan? GetTimeRemaining()
    {
        if (Type != ListingType.Auction || !AuctionEndsAt.HasValue)
            return null;

        var remaining = AuctionEndsAt.Value - DateTime.UtcNow;
        // Clamped at zero so callers never see a negative span once the end has passed;
        // non-auctions and missing end times give null instead.
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }

    // Helper: Calculate default bid increment based on current price
    private static int CalculateDefaultBidIncrement(int priceCents)
    {
        // Each band is a strict upper bound tested in order, so a price on a boundary takes the
        // next band up: 1500 cents is not below 1500, falls into below 6000, and gives 250.
        return priceCents switch
        {
            < 100 => 25,        // Under $1: $0.25 increment
            < 500 => 50,        // $1-$5: $0.50 increment
            < 1500 => 100,      // $5-$15: $1.00 increment
            < 6000 => 250,      // $15-$60: $2.50 increment
            < 15000 => 500,     // $60-$150: $5.00 increment
            < 30000 => 1000,    // $150-$300: $10.00 increment
            < 100000 => 2500,   // $300-$1000: $25.00 increment
            _ => 5000           // Over $1000: $50.00 increment
        };
    }

    #region Methods

    /// <summary>
    /// Builds a Draft listing with none of the auction fields set, even when type is passed as an
    /// auction.
    /// </summary>
    public static MarketplaceListing Create(
        Guid organizationId,
        Guid rollingStockId,
        Guid sellerId,
        string title,
        string description,
        int askingPriceCents,
        ListingType type = ListingType.FixedPrice,
        bool priceNegotiable = false)
    {
        if (string.IsNullOrWhiteSpace(title))
            throw new ArgumentException("Title is required", nameof(title));

        // Zero is rejected here, unlike CreateAuction, which accepts a zero starting bid.
        if (askingPriceCents <= 0)
            throw new ArgumentException("Asking price must be positive", nameof(askingPriceCents));

        var listing = new MarketplaceListing
        {
            OrganizationId = organizationId,
            RollingStockId = rollingStockId,
            SellerId = sellerId,
            Title = title,
            Description = description,
            AskingPriceCents = askingPriceCents,
            Type = type,
            PriceNegotiable = priceNegotiable,
            Status = ListingStatus.Draft,
            CreatedAt = DateTime.UtcNow
        };

        listing.AddDomainEvent(new MarketplaceListingCreatedEvent(listing));

        return listing;
    }


    public void UpdateDetails(string title, string description, decimal price)
    {
        // Only Draft and Active listings may be edited; Sold, Expired and Cancelled all throw.
        if (Status != ListingStatus.Draft && Status != ListingStatus.Active)
            throw new InvalidOperationException("Cannot update a sold or expired listing");

        Title = title;
        Description = description;
        // The cast truncates toward zero, so 12.345 becomes 1234 cents, and no positive check is
        // applied here.
        AskingPriceCents = (int)(price * 100); // Convert decimal to cents
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateDetails(
        string title,
        string description,
        int askingPriceCents,
        bool priceNegotiable)
    {
        // Same status rule as the decimal overload, but the price arrives already in cents and is
        // stored as given.
        if (Status != ListingStatus.Draft && Status != ListingStatus.Active)
            throw new InvalidOperationException("Cannot update a sold or expired listing");

        Title = title;
        Description = description;
        AskingPriceCents = askingPriceCents;
        PriceNegotiable = priceNegotiable;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdatePrice(int askingPriceCents)
    {
        if (Status != ListingStatus.Draft && Status != ListingStatus.Active)
            throw new InvalidOperationException("Cannot update price of a sold or expired listing");

        // The status check runs first, so a sold listing throws InvalidOperationException even
        // when the price is also invalid.
        if (askingPriceCents <= 0)
            throw new ArgumentException("Asking price must be positive", nameof(askingPriceCents));

        AskingPriceCents = askingPriceCents;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateShippingOptions(ShippingOptions options)
    {
        // Allowed in any status, as are the other shipping, location, return and tag updates
        // below.
        ShippingOptions = options;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateShipping(decimal? shippingPrice, string? shipsTo)
    {
        // Same truncating conversion as UpdateDetails: 4.999 becomes 499 cents, and a null price
        // clears the stored amount.
        ShippingPriceCents = shippingPrice.HasValue ? (int)(shippingPrice.Value * 100) : null;
        ShipsTo = shipsTo;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateLocation(string location)
    {
        Location = location;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetReturnPolicy(bool acceptsReturns, int? returnPeriodDays = null)
    {
        AcceptsReturns = acceptsReturns;
        // The return period is dropped whenever returns are refused, so it cannot linger from an
        // earlier policy.
        ReturnPeriodDays = acceptsReturns ? returnPeriodDays : null;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateTags(List<string> tags)
    {
        // A null argument becomes an empty list, so Tags stays non-null; the given list itself is
        // stored, not a copy.
        Tags = tags ?? new List<string>();
        UpdatedAt = DateTime.UtcNow;
    }

    public void Publish(DateTime? expiresAt = null)
    {
        if (Status != ListingStatus.Draft)
            throw new InvalidOperationException("Only draft listings can be published");

        Status = ListingStatus.Active;
        ActiveFrom = DateTime.UtcNow;
        // With no argument the listing expires 30 days from now; for an auction this also replaces
        // the ExpiresAt that CreateAuction set to the end time, while AuctionEndsAt is left
        // unchanged.
        ExpiresAt = expiresAt ?? DateTime.UtcNow.AddDays(30);
        UpdatedAt = DateTime.UtcNow;

        AddDomainEvent(new MarketplaceListingPublishedEvent(this));
    }

    public void MarkAsSold(Guid buyerId, int salePriceCents, string? stripePaymentIntentId = null)
    {
        // Both auction sale paths call this, so it is the one guard that keeps a listing from
        // being sold twice.
        if (Status != ListingStatus.Active)
            throw new InvalidOperationException("Only active listings can be sold");

        Status = ListingStatus.Sold;
        BuyerId = buyerId;
        SalePriceCents = salePriceCents;
        SoldAt = DateTime.UtcNow;
        StripePaymentIntentId = stripePaymentIntentId;
        UpdatedAt = DateTime.UtcNow;

        // Queued after all sale fields are set, so handlers reading the listing see buyer, price
        // and time.
        AddDomainEvent(new MarketplaceItemSoldEvent(this));
    }

    public void Cancel(Guid? cancelledBy = null, string? reason = null)
    {
        // Any status but Sold can be cancelled, including Draft, Expired and an already cancelled
        // listing.
        if (Status == ListingStatus.Sold)
            throw new InvalidOperationException("Cannot cancel a sold listing");

        Status = ListingStatus.Cancelled;

        // Blank reasons are not recorded, and a new reason overwrites an earlier one under the
        // same key.
        if (!string.IsNullOrWhiteSpace(reason))
            Metadata["cancellationReason"] = reason;

        UpdatedAt = DateTime.UtcNow;
    }


    public void MarkAsExpired()
    {
        // Queues no event, unlike the failed-auction path in EndAuction.
        if (Status != ListingStatus.Active)
            throw new InvalidOperationException("Only active listings can expire");

        Status = ListingStatus.Expired;
        UpdatedAt = DateTime.UtcNow;
    }

    public void RecordView()
    {
        ViewCount++;
        UpdatedAt = DateTime.UtcNow;
    }

    public void IncrementViewCount()
    {
        // Delegates so both names share one counter and update rule.
        RecordView();
    }

    public void AddWatcher()
    {
        WatcherCount++;
        UpdatedAt = DateTime.UtcNow;
    }

    public void RemoveWatcher()
    {
        // At zero the call does nothing, not even touching UpdatedAt.
        if (WatcherCount > 0)
        {
            WatcherCount--;
            UpdatedAt = DateTime.UtcNow;
        }
    }

    public void Feature()
    {
        // Does not depend on status, so a sold or cancelled listing can still be featured.
        IsFeatured = true;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Unfeature()
    {
        IsFeatured = false;
        UpdatedAt = DateTime.UtcNow;
    }

    #endregion

    // For EF Core
    private MarketplaceListing() { }
}

// ============================================
// DOMAIN EVENTS
// ============================================

public class AuctionExtendedEvent : IDomainEvent
{
    /// <summary>
    /// Holds a reference to the live listing, so reading its fields later shows the listing's
    /// current state, not the state when the event was raised; OccurredAt alone is fixed at
    /// construction.
    /// </summary>
    public MarketplaceListing Listing { get; }
    public int ExtensionMinutes { get; }
    public DateTime OccurredAt { get; }

    public AuctionExtendedEvent(MarketplaceListing listing, int extensionMinutes)
    {
        Listing = listing;
        ExtensionMinutes = extensionMinutes;
        OccurredAt = DateTime.UtcNow;
    }
}

public class AuctionBidReceivedEvent : IDomainEvent
{
    public MarketplaceListing Listing { get; }
    public Guid BidderId { get; }
    /// <summary>
    /// The bid amount is copied into the event, so it keeps the accepted value even after later
    /// bids change CurrentBidCents.
    /// </summary>
    public int BidAmountCents { get; }
    public DateTime OccurredAt { get; }

    public AuctionBidReceivedEvent(MarketplaceListing listing, Guid bidderId, int bidAmountCents)
    {
        Listing = listing;
        BidderId = bidderId;
        BidAmountCents = bidAmountCents;
        OccurredAt = DateTime.UtcNow;
    }
}

public class AuctionEndedEvent : IDomainEvent
{
    public MarketplaceListing Listing { get; }
    public bool WasSuccessful { get; }
    /// <summary>
    /// Null together with WinningBidCents when the auction ends without a sale, as EndAuction
    /// passes them.
    /// </summary>
    public Guid? WinnerId { get; }
    public int? WinningBidCents { get; }
    public DateTime OccurredAt { get; }

    public AuctionEndedEvent(MarketplaceListing listing, bool wasSuccessful, Guid? winnerId, int? winningBidCents)
    {
        Listing = listing;
        WasSuccessful = wasSuccessful;
        WinnerId = winnerId;
        WinningBidCents = winningBidCents;
        OccurredAt = DateTime.UtcNow;
    }
}
