/*
 * Lists LinkedIn ad formats and fixed limits for images, carousels, video and ad text as
 * compile-time constants that callers can check assets against.
 */
namespace NorraTia.Application.Interfaces.Dpp;

public enum LinkedInAdFormat
{
    SingleImage,
    Carousel,
    Video,
    Document,
    Event,
    Text,
    Spotlight,
    Follower
}

public static class LinkedInAssetSpecs
{
    public const int SingleImageMinWidth = 1200;
    /// <summary>
    /// Held as an int, so it can only express a whole ratio such as 1.
    /// </summary>
    public const int SingleImageAspectRatio = 1;
    /// <summary>
    /// 8 * 1024 * 1024 = 8,388,608 bytes. VideoMaxFileSize below is 209,715,200 bytes, and both fit
    /// in int.
    /// </summary>
    public const int SingleImageMaxFileSize = 8 * 1024 * 1024;

    public const int CarouselMinCards = 2;
    public const int CarouselMaxCards = 10;
    public const int CarouselImageSize = 1080;

    public const int VideoMinWidth = 256;
    public const int VideoMaxWidth = 4096;
    public const int VideoMaxDuration = 1800;
    public const int VideoMaxFileSize = 200 * 1024 * 1024;

    public const int IntroTextMaxLength = 150;
    /// <summary>
    /// Intro text carries two limits, 150 and a higher absolute 600.
    /// </summary>
    public const int IntroTextAbsoluteMax = 600;
    public const int HeadlineMaxLength = 70;
    public const int DescriptionMaxLength = 100;

    public const int SubjectMaxLength = 60;
    public const int MessageBodyMaxLength = 1500;
    public const int ConversationButtonMax = 5;
}
