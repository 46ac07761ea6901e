/*
 * Data carrier for one recorded price of a wishlist item, with flags marking the best price and an
 * optional discount.
 */
namespace NorraTia.Application.DTOs.Wishlist;

/// <summary>
/// One observed price of a wishlist item.
/// </summary>
public class WishlistItemPriceDto
{
    public Guid Id { get; set; }
    public Guid WishlistItemId { get; set; }
    public decimal Price { get; set; }
    public string? Source { get; set; }
    public string? Url { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// ObservedAt records when the price was seen and is kept apart from CreatedAt, so the two
    /// times can differ.
    /// </summary>
    public DateTime ObservedAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public bool IsBestPrice { get; set; }
    public decimal? DiscountPercent { get; set; }
}
