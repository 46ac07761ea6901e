/*
 * Optional Reddit campaign settings on the shared base, with Platform fixed to "Reddit". Fields
 * are nullable and settable.
 */
namespace NorraTia.Domain.ValueObjects.Dpp;

public class RedditPlatformSettings : PlatformSettingsBase
{
    public override string Platform => "Reddit";

    public string? AccountId { get; set; }

    public string? Objective { get; set; }

    public string? FundingInstrumentId { get; set; }

    public string? BidType { get; set; }

    /// <summary>
    /// A whole-number long; no rounding, unit conversion or range check happens here.
    /// </summary>
    public long? BidAmountCents { get; set; }

    public List<string>? Subreddits { get; set; }

    public List<string>? Interests { get; set; }

    public string? DeviceTargeting { get; set; }

    public List<string>? GeoTargets { get; set; }

    public string? PixelId { get; set; }
}
