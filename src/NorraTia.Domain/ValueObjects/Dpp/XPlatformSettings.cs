/*
 * Optional X campaign settings on the shared base, with Platform fixed to "X".
 */
namespace NorraTia.Domain.ValueObjects.Dpp;

public class XPlatformSettings : PlatformSettingsBase
{
    public override string Platform => "X";

    public string? AccountId { get; set; }

    public string? Objective { get; set; }

    public string? FundingInstrumentId { get; set; }

    public string? BidType { get; set; }

    /// <summary>
    /// Uses a Micros suffix where the Reddit and TikTok bids use Cents.
    /// </summary>
    public long? BidAmountMicros { get; set; }

    public string? PixelId { get; set; }
}
