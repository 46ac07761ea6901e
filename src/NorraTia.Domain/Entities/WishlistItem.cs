/*
 * Models one wanted item that can optionally sit in a wishlist. It holds descriptive details, a
 * priority and a status, images, a claim, and an optional link to the collection item that
 * fulfilled it. Create and CreateInWishlist start an item as Wanted and unshared; later calls move
 * it through claim, purchase and image-caching states, and each stamps UpdatedAt. A claim is held
 * either as ClaimedBy or as ClaimerName: each claim method sets one and clears the other.
 * IsClaimed and the claim guards treat either one as taken.
 */
using System;
using System.Collections.Generic;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents an item on a wishlist
/// </summary>
public class WishlistItem : BaseEntity, ITenantEntity
{
    // ITenantEntity
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;

    // Wishlist (nullable for backward compatibility)
    public Guid? WishlistId { get; private set; }
    public virtual Wishlist? Wishlist { get; private set; }

    // Details
    public string Name { get; private set; } = string.Empty;
    public string? Description { get; private set; }
    public string? Manufacturer { get; private set; }
    public string? ModelNumber { get; private set; }
    public string? Scale { get; private set; }

    // Pricing
    public decimal? EstimatedPrice { get; private set; }
    public virtual ICollection<WishlistItemPrice> Prices { get; private set; } = new List<WishlistItemPrice>();

    // Priority and Status
    public WishlistPriority Priority { get; private set; }
    public WishlistStatus Status { get; private set; }

    // Notes and Photo
    public string? Notes { get; private set; }
    public string? PhotoUrl { get; private set; }
    public string? ExternalLink { get; private set; }

    // Image Caching Fields (for offline support)
    public string? CachedImageUrl { get; private set; }
    public string? OriginalImageUrl { get; private set; }
    public DateTime? ImageCapturedAt { get; private set; }
    public ImageFetchStatus ImageStatus { get; private set; }

    // Sharing
    public bool IsShared { get; private set; }
    public Guid? ClaimedBy { get; private set; }
    public DateTime? ClaimedAt { get; private set; }
    public string? ClaimerName { get; private set; }
    public string? ClaimerEmail { get; private set; }

    // Purchase tracking
    public Guid? CollectionItemId { get; private set; }

    // Constructor
    public WishlistItem() { }

    // Factory method - backward compatibility (uncategorized items)
    public static WishlistItem Create(
        Guid organizationId,
        string name,
        WishlistPriority priority = WishlistPriority.Medium)
    {
        if (organizationId == Guid.Empty)
            throw new ArgumentException("Organization ID cannot be empty", nameof(organizationId));
        
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Name is required", nameof(name));

        // The new item has no WishlistId, so it stays outside any wishlist until CreateInWishlist
        // or AssignToWishlist sets one. ImageStatus keeps the enum's default value.
        return new WishlistItem
        {
            OrganizationId = organizationId,
            Name = name.Trim(),
            Priority = priority,
            Status = WishlistStatus.Wanted,
            IsShared = false,
            CreatedAt = DateTime.UtcNow
        };
    }

    // Factory method with Wishlist support
    public static WishlistItem CreateInWishlist(
        Guid organizationId,
        Guid wishlistId,
        string name,
        WishlistPriority priority = WishlistPriority.Medium)
    {
        // Reuses Create's validation and defaults, then places the item in the given wishlist.
        var item = Create(organizationId, name, priority);
        item.WishlistId = wishlistId;
        return item;
    }

    // Domain methods
    public void AssignToWishlist(Guid wishlistId)
    {
        if (wishlistId == Guid.Empty)
            throw new ArgumentException("Wishlist ID cannot be empty", nameof(wishlistId));
        
        WishlistId = wishlistId;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Returns the item to the uncategorised state that Create produces.
    /// </summary>
    public void RemoveFromWishlist()
    {
        WishlistId = null;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Every optional field is overwritten, so omitting an argument clears the stored value. For
    /// example, calling UpdateDetails("Loco") after a manufacturer was set leaves Manufacturer
    /// null.
    /// </summary>
    public void UpdateDetails(
        string name,
        string? description = null,
        string? manufacturer = null,
        string? modelNumber = null,
        string? scale = null,
        decimal? estimatedPrice = null)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Name is required", nameof(name));

        Name = name.Trim();
        Description = description?.Trim();
        Manufacturer = manufacturer?.Trim();
        ModelNumber = modelNumber?.Trim();
        Scale = scale?.Trim();
        EstimatedPrice = estimatedPrice;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdatePriority(WishlistPriority priority)
    {
        Priority = priority;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateStatus(WishlistStatus status)
    {
        Status = status;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateNotes(string? notes)
    {
        Notes = notes?.Trim();
        UpdatedAt = DateTime.UtcNow;
    }

    public void AttachPhoto(string photoUrl)
    {
        if (string.IsNullOrWhiteSpace(photoUrl))
            throw new ArgumentException("Photo URL is required", nameof(photoUrl));

        PhotoUrl = photoUrl.Trim();
        UpdatedAt = DateTime.UtcNow;
    }

    public void AddExternalLink(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            throw new ArgumentException("URL is required", nameof(url));

        ExternalLink = url.Trim();
        UpdatedAt = DateTime.UtcNow;
    }

    public void EnableSharing()
    {
        IsShared = true;
        UpdatedAt = DateTime.UtcNow;
    }

    public void DisableSharing()
    {
        IsShared = false;
        ClaimedBy = null;
        ClaimedAt = null;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Rejects a second claim of either kind. A signed-in claim also clears any claimer name and
    /// email, so the two forms of claim never coexist.
    /// </summary>
    public void Claim(Guid userId)
    {
        if (ClaimedBy.HasValue || !string.IsNullOrEmpty(ClaimerName))
            throw new InvalidOperationException("Item is already claimed");

        ClaimedBy = userId;
        ClaimedAt = DateTime.UtcNow;
        ClaimerName = null;
        ClaimerEmail = null;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// The name is validated before the already-claimed check, so a blank name throws
    /// ArgumentException even on an item that is already claimed.
    /// </summary>
    public void ClaimAnonymously(string claimerName, string? claimerEmail = null)
    {
        if (string.IsNullOrWhiteSpace(claimerName))
            throw new ArgumentException("Claimer name is required", nameof(claimerName));

        if (ClaimedBy.HasValue || !string.IsNullOrEmpty(ClaimerName))
            throw new InvalidOperationException("Item is already claimed");

        ClaimerName = claimerName.Trim();
        ClaimerEmail = claimerEmail?.Trim();
        ClaimedAt = DateTime.UtcNow;
        ClaimedBy = null; // Anonymous, no user ID
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Uses the same test that the claim methods use as their guard, so a claim of either kind
    /// makes this true.
    /// </summary>
    public bool IsClaimed => ClaimedBy.HasValue || !string.IsNullOrEmpty(ClaimerName);

    /// <summary>
    /// Clears both kinds of claim and the claim time, which makes the item claimable again. Calling
    /// this on an unclaimed item does no harm.
    /// </summary>
    public void Unclaim()
    {
        ClaimedBy = null;
        ClaimedAt = null;
        ClaimerName = null;
        ClaimerEmail = null;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Linking also forces Status to Purchased, overriding whatever UpdateStatus set earlier.
    /// </summary>
    public void LinkToCollectionItem(Guid collectionItemId)
    {
        if (collectionItemId == Guid.Empty)
            throw new ArgumentException("Collection item ID cannot be empty", nameof(collectionItemId));

        CollectionItemId = collectionItemId;
        Status = WishlistStatus.Purchased;
        UpdatedAt = DateTime.UtcNow;
    }

    // Image Caching Methods
    public void SetCachedImage(string cachedImageUrl, string? originalImageUrl)
    {
        // Caching an image also sets ImageStatus to Success and records the capture time. The
        // original URL may be null.
        if (string.IsNullOrWhiteSpace(cachedImageUrl))
            throw new ArgumentException("Cached image URL is required", nameof(cachedImageUrl));

        CachedImageUrl = cachedImageUrl.Trim();
        OriginalImageUrl = originalImageUrl?.Trim();
        ImageCapturedAt = DateTime.UtcNow;
        ImageStatus = ImageFetchStatus.Success;
        UpdatedAt = DateTime.UtcNow;
    }

    public void MarkImageFetchFailed()
    {
        ImageStatus = ImageFetchStatus.Failed;
        UpdatedAt = DateTime.UtcNow;
    }

    public void MarkImageNotAvailable()
    {
        ImageStatus = ImageFetchStatus.NotAvailable;
        UpdatedAt = DateTime.UtcNow;
    }

    public void MarkImageManuallyUploaded()
    {
        ImageStatus = ImageFetchStatus.Manual;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Returns the item to Pending and drops all cached-image data. A PhotoUrl set by AttachPhoto
    /// is kept.
    /// </summary>
    public void ResetImageStatus()
    {
        ImageStatus = ImageFetchStatus.Pending;
        CachedImageUrl = null;
        OriginalImageUrl = null;
        ImageCapturedAt = null;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Prefers the cached copy, then the attached photo. Empty strings count as absent, so an item
    /// with neither returns null.
    /// </summary>
    public string? GetDisplayImageUrl()
    {
        if (!string.IsNullOrEmpty(CachedImageUrl))
            return CachedImageUrl;
        
        if (!string.IsNullOrEmpty(PhotoUrl))
            return PhotoUrl;
        
        return null;
    }
}
