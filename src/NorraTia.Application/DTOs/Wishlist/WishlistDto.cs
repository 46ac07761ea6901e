/*
 * Data carrier for one wishlist in a listing, giving its item count and optional total value
 * instead of the items themselves.
 */
namespace NorraTia.Application.DTOs.Wishlist;

/// <summary>
/// A user's wishlist as listed, without its items.
/// </summary>
public class WishlistDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsDefault { get; set; }
    public int ItemCount { get; set; }
    /// <summary>
    /// Nullable, so a wishlist can be sent with no total value instead of zero.
    /// </summary>
    public decimal? TotalValue { get; set; }
    public DateTime? LastActivityAt { get; set; }
    public bool IsPublic { get; set; }
    public string? ShareSlug { get; set; }
    public DateTime CreatedAt { get; set; }
}
