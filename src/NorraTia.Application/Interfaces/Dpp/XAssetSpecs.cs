namespace NorraTia.Application.Interfaces.Dpp;

/// <summary>
/// X (Twitter) ad format types.
/// </summary>
public enum XAdFormat
{
    /// <summary>
    /// The numeric values follow declaration order; reordering members changes any integer that has
    /// already been stored.
    /// </summary>
    PromotedTweet,
    PromotedVideo,
    ImageAd,
    Carousel,
    Moment,
    ConversationCard,
    WebsiteCard,
    AppCard,
    DirectMessageCard
}

/// <summary>
/// X (Twitter) asset specifications for ads.
/// </summary>
public static class XAssetSpecs
{
    // Image requirements
    public const int ImageMinWidth = 600;
    public const int ImageMaxWidth = 4096;
    /// <summary>
    /// 5 * 1024 * 1024 = 5,242,880 bytes.
    /// </summary>
    public const int ImageMaxFileSize = 5 * 1024 * 1024; // 5MB

    // Video requirements
    public const int VideoMinWidth = 32;
    public const int VideoMaxWidth = 1920;
    public const int VideoMaxDuration = 140; // seconds
    /// <summary>
    /// 512 * 1024 * 1024 = 536,870,912 bytes, which is still below int.MaxValue.
    /// </summary>
    public const int VideoMaxFileSize = 512 * 1024 * 1024; // 512MB

    // Carousel
    public const int CarouselMinCards = 2;
    /// <summary>
    /// An X carousel holds between 2 and 6 cards, far fewer than the 35 that TikTok allows.
    /// </summary>
    public const int CarouselMaxCards = 6;

    // Text
    public const int TweetMaxLength = 280;
    /// <summary>
    /// Card title and description share the same 70-character limit.
    /// </summary>
    public const int CardTitleMaxLength = 70;
    public const int CardDescriptionMaxLength = 70;
}
