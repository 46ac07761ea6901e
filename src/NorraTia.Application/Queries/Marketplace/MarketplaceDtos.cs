/*
 * Data shapes for the auction-details query result: AuctionDetailsDto describes one listing, and
 * its BidHistory holds BidHistoryItemDto entries. Both classes are plain mutable property bags
 * with no logic. Non-nullable strings and lists start empty rather than null, so a partly filled
 * object still reads as empty values.
 */
using System;
using System.Collections.Generic;

namespace NorraTia.Application.Queries.Marketplace;

public class AuctionDetailsDto
{
    public Guid ListingId { get; set; }
    public Guid RollingStockId { get; set; }
    public string PublicId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? Manufacturer { get; set; }
    public string ItemName { get; set; } = string.Empty;
    public string? CatalogNumber { get; set; }
    public string? Condition { get; set; }
    /// <summary>
    /// Starts as an empty list, so a listing without photos serializes as an empty collection.
    /// </summary>
    public List<string> PhotoUrls { get; set; } = new();
    
    // Seller info
    public Guid SellerId { get; set; }
    public string SellerName { get; set; } = string.Empty;
    public string? SellerLocation { get; set; }
    public int SellerRating { get; set; }
    public int SellerTransactionCount { get; set; }
    
    // Auction details
    public decimal StartingBid { get; set; }
    public decimal CurrentBid { get; set; }
    public decimal MinimumNextBid { get; set; }
    public decimal? ReservePrice { get; set; }
    public bool ReserveMet { get; set; }
    public decimal? BuyItNowPrice { get; set; }
    public bool BuyItNowAvailable { get; set; }
    public decimal BidIncrement { get; set; }
    public DateTime AuctionEndsAt { get; set; }
    /// <summary>
    /// Stored separately from AuctionEndsAt. Nothing here derives one from the other, so whoever
    /// fills the DTO must set both to agree.
    /// </summary>
    public TimeSpan TimeRemaining { get; set; }
    public bool IsEndingSoon { get; set; }
    public bool EnableAntiSnipe { get; set; }
    public int AntiSnipeMinutes { get; set; }
    public int AntiSnipeExtensions { get; set; }
    
    // Bid info
    public int BidCount { get; set; }
    public int WatcherCount { get; set; }
    public int ViewCount { get; set; }
    public Guid? CurrentBidderId { get; set; }
    public string? CurrentBidderName { get; set; }
    
    // Viewer-specific
    public bool ViewerIsWatching { get; set; }
    public bool ViewerHasBid { get; set; }
    public bool ViewerIsWinning { get; set; }
    public decimal? ViewerMaxBid { get; set; }
    
    // Shipping
    public decimal? ShippingPrice { get; set; }
    public string? ShipsTo { get; set; }
    public string? Location { get; set; }
    
    // History
    public List<BidHistoryItemDto> BidHistory { get; set; } = new();
}

/// <summary>
/// One bid row in AuctionDetailsDto.BidHistory.
/// </summary>
public class BidHistoryItemDto
{
    public Guid BidId { get; set; }
    public string BidderName { get; set; } = string.Empty;
    public bool IsCurrentViewer { get; set; }
    public decimal BidAmount { get; set; }
    public DateTime BidTime { get; set; }
    /// <summary>
    /// A display string held separately from BidTime. It is never recomputed from BidTime here.
    /// </summary>
    public string TimeAgo { get; set; } = string.Empty;
    public bool IsWinningBid { get; set; }
    public bool IsProxyBid { get; set; }
}
