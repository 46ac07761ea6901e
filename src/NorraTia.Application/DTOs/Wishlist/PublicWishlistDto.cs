/*
 * Shapes a wishlist for public viewing through its share slug. The wishlist carries flags for
 * claiming and for showing prices and purchased items, headline counts and a nullable total value.
 * Each item exposes catalogue fields, priority, status and whether it has been claimed, but no
 * owner or claimant identifiers.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.Wishlist;

public class PublicWishlistDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string ShareSlug { get; set; } = string.Empty;
    public bool AllowClaiming { get; set; }
    public bool ShowPrices { get; set; }
    public bool ShowPurchased { get; set; }
    public int ItemCount { get; set; }
    public int WantedCount { get; set; }
    public int PurchasedCount { get; set; }
    public decimal? TotalValue { get; set; }
    public List<PublicWishlistItemDto> Items { get; set; } = new();
}

public class PublicWishlistItemDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Manufacturer { get; set; }
    public string? ModelNumber { get; set; }
    public string? Scale { get; set; }
    public decimal? EstimatedPrice { get; set; }
    public WishlistPriority Priority { get; set; }
    public WishlistStatus Status { get; set; }
    public string? PhotoUrl { get; set; }
    public string? ExternalLink { get; set; }
    public bool IsClaimed { get; set; }
    public DateTime CreatedAt { get; set; }

    public string? CachedImageUrl { get; set; }
    /// <summary>
    /// Uses the cached copy whenever it holds any text and otherwise falls back to PhotoUrl, which
    /// may itself be null; for example, CachedImageUrl "" yields PhotoUrl.
    /// </summary>
    public string? DisplayImageUrl => !string.IsNullOrEmpty(CachedImageUrl) ? CachedImageUrl : PhotoUrl;

    /// <summary>
    /// True only for the MostWanted priority; every other priority gives false.
    /// </summary>
    public bool IsMostWanted => Priority == WishlistPriority.MostWanted;
}
