/*
 * Extends WishlistDto with the three sharing flags and a list of lightweight item summaries. The
 * summaries carry priority and status as plain integers rather than enum types, and carry no
 * description, scale or image-cache fields.
 */
namespace NorraTia.Application.DTOs.Wishlist;

public class WishlistDetailDto : WishlistDto
{
    public bool AllowClaiming { get; set; }
    public bool ShowPrices { get; set; }
    public bool ShowPurchased { get; set; }

    public List<WishlistItemSummaryDto> Items { get; set; } = new();
}

public class WishlistItemSummaryDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Manufacturer { get; set; }
    public string? ModelNumber { get; set; }
    public decimal? EstimatedPrice { get; set; }
    public int Priority { get; set; } // WishlistPriority enum as int
    public int Status { get; set; } // WishlistStatus enum as int
    public string? PhotoUrl { get; set; }
    public bool IsClaimed { get; set; }
}
