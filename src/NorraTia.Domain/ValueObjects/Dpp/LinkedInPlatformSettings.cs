/*
 * Optional LinkedIn campaign settings on the shared base, with Platform fixed to "LinkedIn". Every
 * field is nullable, settable and unvalidated.
 */
namespace NorraTia.Domain.ValueObjects.Dpp;

public class LinkedInPlatformSettings : PlatformSettingsBase
{
    public override string Platform => "LinkedIn";

    public string? AccountId { get; set; }

    public string? Objective { get; set; }

    public string? CampaignType { get; set; }

    public string? CostType { get; set; }

    public long? BidAmountCents { get; set; }

    public string? AudienceTargetingJson { get; set; }

    public string? InsightTagId { get; set; }
}
