/*
 * Lists Meta ad formats with size, duration, card-count and text-length limits as constants.
 */
namespace NorraTia.Application.Interfaces.Dpp;

public enum MetaAdFormat
{
    SingleImage,
    SingleVideo,
    Carousel,
    Collection,
    Stories,
    Reels,
    Slideshow
}

public static class MetaAssetSpecs
{
    public const int FeedImageMinWidth = 1080;
    public const int FeedImageRecommendedRatio = 1;
    public const int FeedImageMaxFileSize = 30 * 1024 * 1024;

    public const int StoriesWidth = 1080;
    public const int StoriesHeight = 1920;
    public const int StoriesMaxVideoDuration = 60;
    public const int ReelsMaxVideoDuration = 90;

    public const int CarouselMinCards = 2;
    public const int CarouselMaxCards = 10;

    public const int VideoMinWidth = 120;
    /// <summary>
    /// The 4L forces long arithmetic. 4 * 1024^3 = 4,294,967,296, which exceeds int.MaxValue
    /// (2,147,483,647), so int arithmetic would not compile as a constant.
    /// </summary>
    public const long VideoMaxFileSize = 4L * 1024 * 1024 * 1024;
    public const int VideoMaxDuration = 14400;

    public const int PrimaryTextMaxLength = 125;
    public const int HeadlineMaxLength = 40;
    public const int DescriptionMaxLength = 30;
    /// <summary>
    /// The recommended 80 sits below the hard 125 limit of PrimaryTextMaxLength.
    /// </summary>
    public const int PrimaryTextRecommendedLength = 80;
}
