/*
 * Holds a per-organization vision pricing override together with the organization's display name.
 * Unlike VisionPricingDto, the organization id here is required.
 */
namespace NorraTia.Application.FinOps.Dtos;

public sealed class VisionPricingOverrideDto
{
    public Guid OrganizationId { get; set; }
    public string OrganizationName { get; set; } = string.Empty;
    public int BasePerPhotoCents { get; set; }
    public decimal ConfidenceMultiplier { get; set; }
    public decimal BaseConfidenceCents { get; set; }
    public int MinimumPhotoCostCents { get; set; }
    public int? MaxPhotoCostCents { get; set; }
    public DateTime EffectiveFromUtc { get; set; }
}
