namespace NorraTia.Domain.Enums;

/// <summary>
/// Social media platform.
/// </summary>
public enum SocialPlatform
{
    YouTube = 0,
    Instagram = 1,
    TikTok = 2,
    Facebook = 3,
    Twitter = 4,
    Pinterest = 5,
    Website = 6,
    Other = 7,
    X = 8
}
