/*
 * Summarizes an organization's wishlist: item counts by state, total estimated value, completion
 * rate and a nullable average price, plus high-priority and recently added item lists.
 */
namespace NorraTia.Application.DTOs.Wishlist;

public class WishlistAnalyticsDto
{
    public Guid OrganizationId { get; set; }
    public int TotalItems { get; set; }
    public int WantedCount { get; set; }
    public int FoundCount { get; set; }
    public int PurchasedCount { get; set; }
    public decimal TotalEstimatedValue { get; set; }
    public decimal CompletionRate { get; set; }
    public decimal? AverageItemPrice { get; set; }
    public List<WishlistItemDto> HighPriorityItems { get; set; } = new();
    public List<WishlistItemDto> RecentlyAddedItems { get; set; } = new();
}
