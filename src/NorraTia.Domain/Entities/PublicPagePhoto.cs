using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Links an existing Photo to a page's gallery, with per-page ordering, caption, and counters.
/// </summary>
public class PublicPagePhoto : BaseEntity
{
    public Guid PublicRailroadPageId { get; set; }
    public virtual PublicRailroadPage PublicRailroadPage { get; set; } = null!;

    public Guid PhotoId { get; set; }
    public virtual Photo Photo { get; set; } = null!;

    /// <summary>
    /// Display order in gallery
    /// </summary>
    public int DisplayOrder { get; set; }

    /// <summary>
    /// Featured photos appear larger or in special locations
    /// </summary>
    public bool IsFeatured { get; set; }

    /// <summary>
    /// Photo visibility
    /// </summary>
    public bool IsVisible { get; set; } = true;

    /// <summary>
    /// Optional caption override for public page
    /// </summary>
    public string? Caption { get; set; }

    /// <summary>
    /// Photo category for organization
    /// </summary>
    public string? Category { get; set; }

    /// <summary>
    /// Views and engagement
    /// </summary>
    public int LikeCount { get; set; }
    public int ViewCount { get; set; }

    /// <summary>
    /// DisplayOrder is stored as given; gaps or duplicate values are not resolved here.
    /// </summary>
    public static PublicPagePhoto Create(
        Guid publicRailroadPageId,
        Guid photoId,
        int displayOrder)
    {
        return new PublicPagePhoto
        {
            PublicRailroadPageId = publicRailroadPageId,
            PhotoId = photoId,
            DisplayOrder = displayOrder,
            IsVisible = true,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Counters are changed in memory with no concurrency guard, so simultaneous updates to the
    /// same row can lose increments.
    /// </summary>
    public void RecordView()
    {
        ViewCount++;
        UpdatedAt = DateTime.UtcNow;
    }

    public void IncrementLikes()
    {
        LikeCount++;
        UpdatedAt = DateTime.UtcNow;
    }
}
