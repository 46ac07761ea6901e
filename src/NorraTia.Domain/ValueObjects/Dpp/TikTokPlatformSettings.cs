/*
 * Optional TikTok campaign settings on the shared base, with Platform fixed to "TikTok". Every
 * field is nullable and settable with no validation.
 */
namespace NorraTia.Domain.ValueObjects.Dpp;

public class TikTokPlatformSettings : PlatformSettingsBase
{
    public override string Platform => "TikTok";

    public string? AdvertiserId { get; set; }

    public string? Objective { get; set; }

    public string? OptimizationGoal { get; set; }

    public string? BidType { get; set; }

    public long? BidAmountCents { get; set; }

    public string? PixelId { get; set; }

    public string? IdentityId { get; set; }
}
