/*
 * Audit row for one vision finding, built through Create. Create rejects an empty organization id,
 * an empty rolling stock id and blank text, and stores the text trimmed. After creation only
 * OrganizationId has a public setter; every other field is private-set.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Persisted audit row for a single Vision analysis finding.
/// Multi-tenant via organization_id; CreatedAt/UpdatedAt supplied by the base entity.
/// </summary>
public class RollingStockVisionFinding : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid RollingStockId { get; private set; }
    public VisionFindingType FindingType { get; private set; }
    public string Text { get; private set; } = string.Empty;

    public virtual RollingStock RollingStock { get; private set; } = null!;

    // EF Core constructor
    private RollingStockVisionFinding() { }

    public static RollingStockVisionFinding Create(
        Guid organizationId,
        Guid rollingStockId,
        VisionFindingType findingType,
        string text)
    {
        // Guid.Empty is what an unset Guid holds, so this catches ids that were never assigned.
        if (organizationId == Guid.Empty)
            throw new ArgumentException("Organization ID cannot be empty.", nameof(organizationId));

        if (rollingStockId == Guid.Empty)
            throw new ArgumentException("Rolling stock ID cannot be empty.", nameof(rollingStockId));

        // The blank check runs before trimming, so "  crack " passes and is stored as "crack",
        // while whitespace-only text throws.
        if (string.IsNullOrWhiteSpace(text))
            throw new ArgumentException("Finding text cannot be empty.", nameof(text));

        // The two timestamps come from separate UtcNow calls, and Id is not assigned here.
        return new RollingStockVisionFinding
        {
            OrganizationId = organizationId,
            RollingStockId = rollingStockId,
            FindingType = findingType,
            Text = text.Trim(),
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }
}
