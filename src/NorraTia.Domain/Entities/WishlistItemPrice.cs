/*
 * Records one observed price for a wishlist item, with an optional source, link and notes, and the
 * moment the price was seen. Create rejects an empty item id and negative prices, trims the text
 * fields and defaults ObservedAt to the current UTC time. UpdateDetails later rewrites the price
 * and the text, but not the observation time or the item link.
 */
using System;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents a price record for a wishlist item
/// </summary>
public class WishlistItemPrice : BaseEntity
{
    public Guid WishlistItemId { get; private set; }
    public decimal Price { get; private set; }
    public string? Source { get; private set; }
    public string? Url { get; private set; }
    public string? Notes { get; private set; }
    public DateTime ObservedAt { get; private set; }

    // Navigation
    public virtual WishlistItem WishlistItem { get; private set; } = null!;

    // Factory method
    public static WishlistItemPrice Create(
        Guid wishlistItemId,
        decimal price,
        string? source = null,
        string? url = null,
        string? notes = null,
        DateTime? observedAt = null)
    {
        if (wishlistItemId == Guid.Empty)
            throw new ArgumentException("Wishlist item ID cannot be empty", nameof(wishlistItemId));
        
        // Zero passes, so a free item can be recorded.
        if (price < 0)
            throw new ArgumentException("Price cannot be negative", nameof(price));

        return new WishlistItemPrice
        {
            WishlistItemId = wishlistItemId,
            Price = price,
            Source = source?.Trim(),
            Url = url?.Trim(),
            Notes = notes?.Trim(),
            ObservedAt = observedAt ?? DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Omitted text arguments default to null and overwrite the stored values, so
    /// UpdateDetails(9.99m) clears Source, Url and Notes.
    /// </summary>
    public void UpdateDetails(decimal price, string? source = null, string? url = null, string? notes = null)
    {
        if (price < 0)
            throw new ArgumentException("Price cannot be negative", nameof(price));

        Price = price;
        Source = source?.Trim();
        Url = url?.Trim();
        Notes = notes?.Trim();
        UpdatedAt = DateTime.UtcNow;
    }
}
