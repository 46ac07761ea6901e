using NorraTia.Application.DTOs.Dpp;

namespace NorraTia.Application.Interfaces.Dpp;

#region Request/Response DTOs

/// <summary>
/// Request model for creating a new X post.
/// </summary>
public class XPostRequest
{
    /// <summary>
    /// Post text content.
    /// </summary>
    public string Text { get; set; } = string.Empty;

    /// <summary>
    /// ID of the post being replied to.
    /// Optional: used when creating a reply.
    /// </summary>
    public string? ReplyToPostId { get; set; }

    /// <summary>
    /// ID of the post being quoted.
    /// Optional: used when creating a quote post.
    /// </summary>
    public string? QuotePostId { get; set; }

    /// <summary>
    /// List of X media IDs to attach.
    /// </summary>
    public List<string>? MediaIds { get; set; }

    /// <summary>
    /// Poll configuration.
    /// Optional: used when creating a poll post.
    /// </summary>
    public XPollRequest? Poll { get; set; }
}

/// <summary>
/// Request model for creating a promoted ad from an existing X post.
/// </summary>
public class XPromotedAdRequest
{
    /// <summary>
    /// ID of the ads account that owns the line item.
    /// </summary>
    public string AccountId { get; set; } = string.Empty;

    /// <summary>
    /// ID of the ad campaign.
    /// </summary>
    public string CampaignId { get; set; } = string.Empty;

    /// <summary>
    /// ID of the line item (ad group) within the campaign.
    /// </summary>
    public string LineItemId { get; set; } = string.Empty;

    /// <summary>
    /// ID of the post to promote.
    /// </summary>
    public string TweetId { get; set; } = string.Empty;
}

/// <summary>
/// Request model for creating a carousel ad with multiple cards.
/// </summary>
public class XCarouselAdRequest
{
    /// <summary>
    /// List of carousel cards.
    /// </summary>
    public List<XCarouselCard> Cards { get; set; } = new();

    /// <summary>
    /// Ad text/headline.
    /// </summary>
    public string Text { get; set; } = string.Empty;

    /// <summary>
    /// Optional landing page URL.
    /// </summary>
    public string? WebsiteUrl { get; set; }
}

/// <summary>
/// Individual card for a carousel ad.
/// </summary>
public class XCarouselCard
{
    /// <summary>
    /// X media ID for the card's image/video.
    /// </summary>
    public string MediaId { get; set; } = string.Empty;

    /// <summary>
    /// Card headline.
    /// </summary>
    public string? Title { get; set; }

    /// <summary>
    /// Card description.
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Card destination URL.
    /// </summary>
    public string? WebsiteUrl { get; set; }
}

#endregion
