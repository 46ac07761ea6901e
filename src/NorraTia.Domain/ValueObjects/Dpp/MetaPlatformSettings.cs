/*
 * Optional Meta campaign settings on the shared base, with Platform fixed to "Meta". Fields are
 * nullable and are not cross-checked here.
 */
namespace NorraTia.Domain.ValueObjects.Dpp;

public class MetaPlatformSettings : PlatformSettingsBase
{
    public override string Platform => "Meta";

    public string? AdAccountId { get; set; }

    public string? Objective { get; set; }

    public List<string>? SpecialAdCategories { get; set; }

    public string? BidStrategy { get; set; }

    public long? CostCapCents { get; set; }

    public string? OptimizationGoal { get; set; }

    public string? BillingEvent { get; set; }

    /// <summary>
    /// Kept as a raw string; nothing in this class parses it or checks that it is JSON.
    /// </summary>
    public string? TargetingSpecJson { get; set; }

    public string? PageId { get; set; }

    public string? InstagramAccountId { get; set; }

    public string? PixelId { get; set; }

    public List<string>? ConversionEvents { get; set; }
}
