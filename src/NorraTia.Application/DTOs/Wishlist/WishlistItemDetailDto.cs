/*
 * Gives the full view of one wishlist item, adding description, notes and the linked collection
 * item ID to the fields of the list view. It also adds price analytics: nullable lowest, highest
 * and average prices and a list of price-history entries.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.Wishlist;

public class WishlistItemDetailDto
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid? WishlistId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Manufacturer { get; set; }
    public string? ModelNumber { get; set; }
    public string? Scale { get; set; }
    public decimal? EstimatedPrice { get; set; }
    public WishlistPriority Priority { get; set; }
    public WishlistStatus Status { get; set; }
    public string? Notes { get; set; }
    public string? PhotoUrl { get; set; }
    public string? ExternalLink { get; set; }
    public bool IsShared { get; set; }
    public Guid? ClaimedBy { get; set; }
    public DateTime? ClaimedAt { get; set; }
    public Guid? CollectionItemId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public string PublicId { get; set; } = string.Empty;

    // Price Analytics
    public decimal? LowestPrice { get; set; }
    public decimal? HighestPrice { get; set; }
    public decimal? AveragePrice { get; set; }
    /// <summary>
    /// Starts as an empty list, so callers can enumerate it without a null check when no history
    /// entries are set.
    /// </summary>
    public List<WishlistItemPriceDto> PriceHistory { get; set; } = new();
}
