using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// One panorama point in a virtual tour; the FOV, heading, and pitch values are the starting view
/// for the Pannellum viewer.
/// </summary>
public class PublicPageVirtualTour : BaseEntity
{
    public Guid PublicRailroadPageId { get; set; }
    public virtual PublicRailroadPage PublicRailroadPage { get; set; } = null!;

    /// <summary>
    /// Tour Information
    /// </summary>
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string PhotoUrl { get; set; } = string.Empty;
    public string? ThumbnailUrl { get; set; }
    public TourPointType Type { get; set; } // Panorama, 360 Video, etc.

    /// <summary>
    /// Display Settings
    /// </summary>
    public int DisplayOrder { get; set; }
    public bool IsVisible { get; set; } = true;

    /// <summary>
    /// Pannellum Configuration
    /// </summary>
    public double InitialFov { get; set; } = 90; // Field of view
    public double InitialHeading { get; set; } // Compass direction
    public double InitialPitch { get; set; } // Horizontal angle

    /// <summary>
    /// Hotspots and Interactions (JSON)
    /// </summary>
    public string? Hotspots { get; set; }

    /// <summary>
    /// Navigation between tour points
    /// </summary>
    public string? NavigationLinks { get; set; }

    /// <summary>
    /// View Tracking
    /// </summary>
    public int ViewCount { get; set; }
    public int AverageTimeSpent { get; set; }

    /// <summary>
    /// Location/Areal within model railroad
    /// </summary>
    public string? LocationName { get; set; }

    /// <summary>
    /// Audio narration URL (optional)
    /// </summary>
    public string? AudioNarrationUrl { get; set; }

    public static PublicPageVirtualTour Create(
        Guid publicRailroadPageId,
        string title,
        string photoUrl,
        TourPointType type,
        int displayOrder)
    {
        return new PublicPageVirtualTour
        {
            PublicRailroadPageId = publicRailroadPageId,
            Title = title,
            PhotoUrl = photoUrl,
            Type = type,
            DisplayOrder = displayOrder,
            IsVisible = true,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Keeps a running mean in integer arithmetic, so each update truncates. Example: an average of
    /// 10 over 2 views, then timeSpent 15, gives (10*2+15)/3 = 11. Views with timeSpent 0 raise
    /// ViewCount but do not change the average, which skews it downward.
    /// </summary>
    public void RecordView(int timeSpent = 0)
    {
        ViewCount++;
        if (timeSpent > 0)
        {
            AverageTimeSpent = ViewCount > 1
                ? (AverageTimeSpent * (ViewCount - 1) + timeSpent) / ViewCount
                : timeSpent;
        }
        UpdatedAt = DateTime.UtcNow;
    }
}
