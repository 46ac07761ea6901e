/*
 * Gives a list-row view of one wishlist item with its catalogue fields, priority, status, sharing
 * and claim details. It also carries a cached image URL and its fetch status, from which the
 * displayed image is chosen.
 */
namespace NorraTia.Application.DTOs.Wishlist;

using NorraTia.Domain.Enums;

public class WishlistItemDto
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid? WishlistId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Manufacturer { get; set; }
    public string? ModelNumber { get; set; }
    public string? Scale { get; set; }
    public decimal? EstimatedPrice { get; set; }
    public WishlistPriority Priority { get; set; }
    public WishlistStatus Status { get; set; }
    public string? PhotoUrl { get; set; }
    public string? ExternalLink { get; set; }
    public bool IsShared { get; set; }
    public Guid? ClaimedBy { get; set; }
    public DateTime? ClaimedAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public string PublicId { get; set; } = string.Empty;

    // Cached image fields
    public string? CachedImageUrl { get; set; }
    public ImageFetchStatus ImageStatus { get; set; }
    /// <summary>
    /// Prefers any non-empty cached URL and falls back to the original PhotoUrl, so an empty or
    /// null cache still shows the source photo.
    /// </summary>
    public string? DisplayImageUrl => !string.IsNullOrEmpty(CachedImageUrl) ? CachedImageUrl : PhotoUrl;
}
