/*
 * Holds per-platform ad campaign settings. The abstract base gives each platform a fixed Platform
 * name and a nullable last-sync time, and the Google subclass adds optional mutable fields that
 * stay null until set.
 */
namespace NorraTia.Domain.ValueObjects.Dpp;

public abstract class PlatformSettingsBase
{
    /// <summary>
    /// Each subclass returns a string literal, so the value is the same for every instance of that
    /// subclass.
    /// </summary>
    public abstract string Platform { get; }
    public DateTime? LastSyncedAt { get; set; }
}

public class GooglePlatformSettings : PlatformSettingsBase
{
    public override string Platform => "Google";

    public string? ResourceName { get; set; }

    public string? CampaignType { get; set; }

    public string? BiddingStrategyType { get; set; }

    public long? TargetCpaMicros { get; set; }

    public decimal? TargetRoas { get; set; }

    public bool? FinalUrlExpansionOptOut { get; set; }

    public string? CustomerId { get; set; }

    public string? DeveloperToken { get; set; }

    public List<string>? GeoTargets { get; set; }

    public List<string>? Languages { get; set; }

    public List<string>? AssetGroupResourceNames { get; set; }

    public List<string>? SearchThemes { get; set; }

    public List<string>? AudienceSegments { get; set; }
}
