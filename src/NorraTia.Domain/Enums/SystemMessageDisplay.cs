namespace NorraTia.Domain.Enums;

/// <summary>
/// Where a system message is displayed.
/// </summary>
public enum SystemMessageDisplay
{
    BannerAlert = 0,
    FeedBulletin = 1,
    PromotionalHighlight = 2,
    GlobalBanner = 3,
    FeedInjection = 4
}
