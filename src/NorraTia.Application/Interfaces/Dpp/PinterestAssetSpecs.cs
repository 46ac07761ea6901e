/*
 * Lists Pinterest ad formats and asset limits as constants.
 */
namespace NorraTia.Application.Interfaces.Dpp;

public enum PinterestAdFormat
{
    StandardPin,
    VideoPin,
    Carousel,
    Collections,
    ShoppingPin,
    IdeaPin,
    Quiz
}

public static class PinterestAssetSpecs
{
    public const int StandardPinMinWidth = 1000;
    /// <summary>
    /// Ratios are strings such as "2:3", since an int cannot hold them, and they must be parsed
    /// before any numeric comparison.
    /// </summary>
    public const string StandardPinAspectRatio = "2:3";
    public const int StandardPinMaxFileSize = 20 * 1024 * 1024;

    public const int VideoMinWidth = 240;
    public const int VideoMaxWidth = 1080;
    public const int VideoMinDuration = 4;
    public const int VideoMaxDuration = 900;
    /// <summary>
    /// 2L * 1024^3 = 2,147,483,648, one above int.MaxValue, so the long suffix is required.
    /// </summary>
    public const long VideoMaxFileSize = 2L * 1024 * 1024 * 1024;

    public const int CarouselMinCards = 2;
    public const int CarouselMaxCards = 5;

    public const int TitleMaxLength = 100;
    public const int DescriptionMaxLength = 500;
}
