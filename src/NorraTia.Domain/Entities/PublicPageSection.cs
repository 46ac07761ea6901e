using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// A configurable block on a public page; its order among other sections comes from DisplayOrder.
/// </summary>
public class PublicPageSection : BaseEntity
{
    public Guid PublicRailroadPageId { get; set; }
    public virtual PublicRailroadPage PublicRailroadPage { get; set; } = null!;

    /// <summary>
    /// Section Configuration
    /// </summary>
    public SectionType Type { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Content { get; set; }
    public int DisplayOrder { get; set; }

    public bool IsVisible { get; set; } = true;

    /// <summary>
    /// CSS classes or styling overrides for this section
    /// </summary>
    public string? CssClasses { get; set; }

    /// <summary>
    /// Configuration for dynamic sections (roster, photos, stats, etc.)
    /// JSON format for flexible section configuration
    /// </summary>
    public string? Configuration { get; set; }

    /// <summary>
    /// Content and Configuration start null; Configuration is meant to hold JSON for dynamic
    /// section types.
    /// </summary>
    public static PublicPageSection Create(
        Guid publicRailroadPageId,
        SectionType type,
        string title,
        int displayOrder)
    {
        return new PublicPageSection
        {
            PublicRailroadPageId = publicRailroadPageId,
            Type = type,
            Title = title,
            DisplayOrder = displayOrder,
            IsVisible = true,
            CreatedAt = DateTime.UtcNow
        };
    }
}
