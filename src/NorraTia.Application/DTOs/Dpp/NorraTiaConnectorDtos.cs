namespace NorraTia.Application.DTOs.Dpp;

/// <summary>
/// A community post on NorraTia itself, with its counts.
/// </summary>
public class CommunityPostResponse
{
    public string Id { get; set; } = string.Empty;
    public Guid OrganizationId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public string? Category { get; set; }
    public string Status { get; set; } = string.Empty;
    public DateTime? PublishedAt { get; set; }
    public DateTime? ScheduledAt { get; set; }
    public int ViewCount { get; set; }
    public int LikeCount { get; set; }
    public int CommentCount { get; set; }
    public int ShareCount { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>
/// A paid promotion of a marketplace listing on NorraTia.
/// </summary>
public class PromotionResponse
{
    public string Id { get; set; } = string.Empty;
    public Guid ListingId { get; set; }
    public string PromotionType { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public decimal Budget { get; set; }
    public decimal Spent { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public int Impressions { get; set; }
    public int Clicks { get; set; }
    public int Conversions { get; set; }
}

/// <summary>
/// One day's counts of an organisation's activity on NorraTia (a row of the metrics history query).
/// </summary>
public class InternalMetricsSnapshot
{
    public DateTime Date { get; set; }
    public int Views { get; set; }
    public int Likes { get; set; }
    public int Comments { get; set; }
    public int NewFollowers { get; set; }
    public int ListingViews { get; set; }
    public int Inquiries { get; set; }
}
