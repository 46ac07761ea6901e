namespace NorraTia.Application.DTOs.Wishlist;

/// <summary>
/// A wishlist of the user with its item count and value.
/// </summary>
public class WishlistDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsDefault { get; set; }
    public int ItemCount { get; set; }
    public decimal? TotalValue { get; set; }
    public DateTime? LastActivityAt { get; set; }
    public bool IsPublic { get; set; }
    public string? ShareSlug { get; set; }
    public DateTime CreatedAt { get; set; }
}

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
    public DateTime ObservedAt { get; set; }
    public DateTime CreatedAt { get; set; }
}
