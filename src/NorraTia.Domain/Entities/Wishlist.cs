/*
 * Models a user's named wishlist within an organization, with its sharing settings, cached metrics
 * and items. Create validates the ids and the name, and starts the list as private, with prices
 * shown and purchased items hidden. Each mutator then changes one aspect of the list and stamps
 * UpdatedAt. The metrics can be set directly through the Update methods, or rebuilt from the Items
 * collection by RecalculateMetrics, which overwrites whatever was set before.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents a wishlist (collection of wishlist items)
/// </summary>
public class Wishlist : BaseEntity, ITenantEntity
{
    // ITenantEntity
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;

    // Ownership
    public Guid UserId { get; private set; }

    // Details
    public string Name { get; private set; } = string.Empty;
    public string? Description { get; private set; }
    public bool IsDefault { get; private set; }

    // Sharing
    public string? ShareSlug { get; private set; }
    public bool IsPublic { get; private set; }
    public bool AllowClaiming { get; private set; }
    public bool ShowPrices { get; private set; } = true;
    public bool ShowPurchased { get; private set; }

    // Metrics
    public int ItemCount { get; private set; }
    public decimal? TotalValue { get; private set; }
    public DateTime? LastActivityAt { get; private set; }

    // Navigation
    public virtual ICollection<WishlistItem> Items { get; private set; } = new List<WishlistItem>();

    // Constructor
    public Wishlist() { }

    // Factory method
    public static Wishlist Create(
        Guid organizationId,
        Guid userId,
        string name,
        bool isDefault = false)
    {
        if (organizationId == Guid.Empty)
            throw new ArgumentException("Organization ID cannot be empty", nameof(organizationId));
        
        if (userId == Guid.Empty)
            throw new ArgumentException("User ID cannot be empty", nameof(userId));
        
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Name is required", nameof(name));

        // The name is stored trimmed, so "  Trains " is saved as "Trains".
        return new Wishlist
        {
            OrganizationId = organizationId,
            UserId = userId,
            Name = name.Trim(),
            IsDefault = isDefault,
            IsPublic = false,
            AllowClaiming = false,
            ShowPrices = true,
            ShowPurchased = false,
            ItemCount = 0,
            CreatedAt = DateTime.UtcNow
        };
    }

    // Domain methods
    public void Rename(string newName)
    {
        if (string.IsNullOrWhiteSpace(newName))
            throw new ArgumentException("Name is required", nameof(newName));

        Name = newName.Trim();
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// A null description stays null, while whitespace-only text becomes an empty string, so a
    /// cleared description and a blank one are stored differently.
    /// </summary>
    public void UpdateDescription(string? description)
    {
        Description = description?.Trim();
        UpdatedAt = DateTime.UtcNow;
    }

    public void MakePublic(string shareSlug)
    {
        if (string.IsNullOrWhiteSpace(shareSlug))
            throw new ArgumentException("Share slug is required", nameof(shareSlug));

        // The slug is normalised before storing, so " Holiday-List " is stored as "holiday-list".
        ShareSlug = shareSlug.Trim().ToLowerInvariant();
        IsPublic = true;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// ShareSlug is left in place, so the old slug stays readable while the list is private. A
    /// later MakePublic replaces it.
    /// </summary>
    public void MakePrivate()
    {
        IsPublic = false;
        UpdatedAt = DateTime.UtcNow;
    }

    public void ConfigureSharing(bool allowClaiming, bool showPrices, bool showPurchased)
    {
        AllowClaiming = allowClaiming;
        ShowPrices = showPrices;
        ShowPurchased = showPurchased;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateItemCount(int count)
    {
        if (count < 0)
            throw new ArgumentException("Count cannot be negative", nameof(count));

        ItemCount = count;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateTotalValue(decimal? total)
    {
        TotalValue = total;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateLastActivity()
    {
        LastActivityAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void RecalculateMetrics()
    {
        // Only items whose DeletedAt is null count, and only items already present in Items, so
        // the collection must be populated before this is called. Missing prices add zero: prices
        // of 12.50 and null give a TotalValue of 12.50 with an ItemCount of 2.
        var activeItems = Items.Where(i => i.DeletedAt == null).ToList();
        ItemCount = activeItems.Count;
        TotalValue = activeItems.Sum(i => i.EstimatedPrice ?? 0);
        // Last activity is the newest of each item's UpdatedAt, falling back to CreatedAt when
        // UpdatedAt is missing. With no active items it becomes the current time instead.
        LastActivityAt = activeItems.Any() ? activeItems.Max(i => i.UpdatedAt ?? i.CreatedAt) : DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Only this list's flag changes. Clearing the flag on the user's other wishlists is up to the
    /// caller, through ClearDefault.
    /// </summary>
    public void SetAsDefault()
    {
        IsDefault = true;
        UpdatedAt = DateTime.UtcNow;
    }

    public void ClearDefault()
    {
        IsDefault = false;
        UpdatedAt = DateTime.UtcNow;
    }
}
