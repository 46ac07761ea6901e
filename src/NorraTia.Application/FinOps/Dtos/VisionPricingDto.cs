/*
 * Holds vision photo pricing parameters for one organization or for the global default. IsGlobal
 * is true exactly when OrganizationId is null.
 */
namespace NorraTia.Application.FinOps.Dtos;

public sealed class VisionPricingDto
{
    public Guid? OrganizationId { get; set; }

    public int BasePerPhotoCents { get; set; }

    public decimal ConfidenceMultiplier { get; set; }

    public decimal BaseConfidenceCents { get; set; }

    public int MinimumPhotoCostCents { get; set; }

    public int? MaxPhotoCostCents { get; set; }

    public DateTime EffectiveFromUtc { get; set; }

    public bool IsGlobal => OrganizationId is null;
}
