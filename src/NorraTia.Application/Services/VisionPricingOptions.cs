namespace NorraTia.Application.Services;

/// <summary>
/// Every amount is in whole or fractional cents; there is no currency field.
/// </summary>
public sealed class VisionPricingOptions
{
    // Optional absolute ceiling (even for premium models).
    // Use null to have no ceiling.
    public int? MaxPhotoCostCents { get; set; } = null;

    // Fixed base per photo (model-agnostic).
    public int BasePerPhotoCents { get; set; } = 1; // $0.01

    // Confidence contribution (scaled down, never dominates).
    public decimal ConfidenceMultiplier { get; set; } = 2m;
    /// <summary>
    /// Fractional values are allowed here, so results may need rounding before they are compared
    /// with the integer cent fields.
    /// </summary>
    public decimal BaseConfidenceCents { get; set; } = 1m;

    // Safety floor: never below 1c
    public int MinimumPhotoCostCents { get; set; } = 1;
}
