/*
 * Lists Reddit ad formats with image, video, carousel and text limits as constants.
 */
namespace NorraTia.Application.Interfaces.Dpp;

public enum RedditAdFormat
{
    LinkAd,
    TextAd,
    VideoAd,
    CarouselAd,
    ConversationAd
}

public static class RedditAssetSpecs
{
    public const int ImageMinWidth = 1200;
    public const int ImageMaxWidth = 4000;
    /// <summary>
    /// A string, like Pinterest's ratio, since 1.91 cannot be held in an int.
    /// </summary>
    public const string ImageAspectRatio = "1.91:1";
    public const int ImageMaxFileSize = 3 * 1024 * 1024;

    public const int VideoMinWidth = 256;
    public const int VideoMaxWidth = 1920;
    public const int VideoMinDuration = 4;
    public const int VideoMaxDuration = 900;
    /// <summary>
    /// 1024 * 1024 * 1024 = 1,073,741,824 bytes, which fits in int, so no long suffix is needed,
    /// unlike the Meta and Pinterest video limits.
    /// </summary>
    public const int VideoMaxFileSize = 1024 * 1024 * 1024;

    public const int CarouselMinCards = 2;
    public const int CarouselMaxCards = 6;

    public const int HeadlineMaxLength = 300;
    public const int BodyMaxLength = 500;
}
