/*
 * Carries one auction listing's summary for a list view as plain settable properties with no
 * logic, so whatever builds it must supply every value, including the derived ones.
 */
namespace NorraTia.Application.Queries.Marketplace;

/// <summary>
/// List view item for auction listing
/// </summary>
public class AuctionListItemDto
{
    public Guid ListingId { get; set; }
    public string PublicId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? PrimaryPhotoUrl { get; set; }
    public string? Manufacturer { get; set; }
    public decimal CurrentBid { get; set; }
    public decimal StartingBid { get; set; }
    public bool HasReserve { get; set; }
    public bool ReserveMet { get; set; }
    public decimal? BuyItNowPrice { get; set; }
    public bool BuyItNowAvailable { get; set; }
    public int BidCount { get; set; }
    public int WatcherCount { get; set; }
    public DateTime AuctionEndsAt { get; set; }
    /// <summary>
    /// The remaining span is stored apart from AuctionEndsAt, and nothing here keeps it, its
    /// display text or IsEndingSoon in step with the end time.
    /// </summary>
    public TimeSpan TimeRemaining { get; set; }
    public string TimeRemainingDisplay { get; set; } = string.Empty;
    public bool IsEndingSoon { get; set; }
    public string? Location { get; set; }
    public string SellerName { get; set; } = string.Empty;
}
