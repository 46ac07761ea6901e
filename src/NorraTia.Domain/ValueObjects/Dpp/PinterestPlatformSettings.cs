/*
 * Optional Pinterest campaign settings on the shared base, with Platform fixed to "Pinterest". All
 * fields are nullable strings with no validation.
 */
namespace NorraTia.Domain.ValueObjects.Dpp;

public class PinterestPlatformSettings : PlatformSettingsBase
{
    public override string Platform => "Pinterest";

    public string? AdvertiserId { get; set; }

    public string? Objective { get; set; }

    public string? OptimizationGoal { get; set; }

    public string? BidStrategy { get; set; }

    public string? TagId { get; set; }

    public string? CatalogId { get; set; }
}
