namespace NorraTia.Application.Interfaces.Dpp;

/// <summary>
/// TikTok ad format types.
/// </summary>
public enum TikTokAdFormat
{
    /// <summary>
    /// The numeric values follow declaration order, so any stored or serialized integer changes
    /// meaning if members are reordered.
    /// </summary>
    SingleVideo,
    ImageAd,
    Carousel,
    SparkAds,
    PlayableAd,
    CollectionAd,
    DynamicShowcaseAd
}

/// <summary>
/// TikTok asset specifications for video and image ads.
/// </summary>
public static class TikTokAssetSpecs
{
    // Video requirements
    public const int VideoMinWidth = 540;
    /// <summary>
    /// Width bounds are in pixels; a video passes only when its width lies between VideoMinWidth
    /// and this value inclusive.
    /// </summary>
    public const int VideoMaxWidth = 4096;
    public const string VideoAspectRatio = "9:16"; // Recommended vertical
    /// <summary>
    /// Duration bounds are whole seconds, so a clip must be at least 5 and at most 60 seconds long.
    /// </summary>
    public const int VideoMinDuration = 5;      // seconds
    public const int VideoMaxDuration = 60;     // seconds
    /// <summary>
    /// 500 * 1024 * 1024 = 524,288,000 bytes, which still fits in int; a bound of 2048 MB or more
    /// written this way would overflow int.
    /// </summary>
    public const int VideoMaxFileSize = 500 * 1024 * 1024; // 500MB

    // Image requirements
    public const int ImageMinWidth = 720;
    /// <summary>
    /// 100 * 1024 * 1024 = 104,857,600 bytes.
    /// </summary>
    public const int ImageMaxFileSize = 100 * 1024 * 1024; // 100MB

    // Carousel
    public const int CarouselMinCards = 2;
    /// <summary>
    /// A carousel needs between 2 and 35 cards inclusive; a single card falls below
    /// CarouselMinCards.
    /// </summary>
    public const int CarouselMaxCards = 35;

    // Text
    public const int AdTextMaxLength = 100;
    /// <summary>
    /// Text limits count characters, not bytes.
    /// </summary>
    public const int DisplayNameMaxLength = 40;
}
