/*
 * Holds a video shown on a public railroad page, stored as a platform plus that platform's video
 * ID. Create builds the watch URL from the ID, and for YouTube also a thumbnail URL, at creation
 * time only. GetEmbedUrl builds the embeddable player URL from the current Platform and VideoId
 * each time it is called, and RecordView counts views.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class PublicPageVideo : BaseEntity
{
    public Guid PublicRailroadPageId { get; set; }
    public virtual PublicRailroadPage PublicRailroadPage { get; set; } = null!;

    /// <summary>
    /// Video Information
    /// </summary>
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public VideoPlatform Platform { get; set; }
    public string VideoId { get; set; } = string.Empty; // YouTube/Vimeo video ID
    public string? VideoUrl { get; set; }
    public string? ThumbnailUrl { get; set; }

    /// <summary>
    /// Display Options
    /// </summary>
    public VideoCategory Category { get; set; }
    public int DisplayOrder { get; set; }

    public bool IsVisible { get; set; } = true;
    public bool IsFeatured { get; set; }

    /// <summary>
    /// Metrics
    /// </summary>
    public int ViewCount { get; set; }
    public int? DurationSeconds { get; set; }
    public DateTime? PublishedAt { get; set; }

    public static PublicPageVideo Create(
        Guid publicRailroadPageId,
        string title,
        string videoId,
        VideoPlatform platform,
        VideoCategory category,
        int displayOrder)
    {
        // The object is built first and its URLs are filled afterwards because they depend on the
        // platform. Any platform other than YouTube or Vimeo gets a null VideoUrl, and videoId is
        // inserted as given, without escaping.
        var video = new PublicPageVideo
        {
            PublicRailroadPageId = publicRailroadPageId,
            Title = title,
            VideoId = videoId,
            Platform = platform,
            Category = category,
            DisplayOrder = displayOrder,
            IsVisible = true,
            CreatedAt = DateTime.UtcNow
        };

        // Generate URLs based on platform
        video.VideoUrl = platform switch
        {
            VideoPlatform.YouTube => $"https://www.youtube.com/watch?v={videoId}",
            VideoPlatform.Vimeo => $"https://vimeo.com/{videoId}",
            _ => null
        };

        // YouTube thumbnail
        if (platform == VideoPlatform.YouTube)
        {
            // Only YouTube gets a thumbnail. Both this value and VideoUrl are fixed here, so a
            // later change to VideoId or Platform leaves them unchanged.
            video.ThumbnailUrl = $"https://img.youtube.com/vi/{videoId}/maxresdefault.jpg";
        }

        return video;
    }

    /// <summary>
    /// Unlike VideoUrl, this is worked out from the current Platform and VideoId. Other platforms
    /// fall back to the stored VideoUrl, which Create leaves null for them, so the result is an
    /// empty string unless VideoUrl is set separately.
    /// </summary>
    public string GetEmbedUrl()
    {
        return Platform switch
        {
            VideoPlatform.YouTube => $"https://www.youtube.com/embed/{VideoId}",
            VideoPlatform.Vimeo => $"https://player.vimeo.com/video/{VideoId}",
            _ => VideoUrl ?? ""
        };
    }

    public void RecordView()
    {
        ViewCount++;
        UpdatedAt = DateTime.UtcNow;
    }
}
