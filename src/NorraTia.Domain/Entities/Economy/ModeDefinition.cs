namespace NorraTia.Domain.Entities.Economy;

using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

/// <summary>
/// Tracked economy mode with introduction/retirement years (REFACTORING_SPEC
/// §6.11). OrganizationId NULL = canonical mode reference data. Decade-
/// irrelevant — no Era columns.
/// </summary>
public class ModeDefinition : BaseEntity, IModelerOverrideEntity
{
    public Guid? OrganizationId { get; private set; }
    public string ModeName { get; private set; } = string.Empty;   // EconomyMode
    public int IntroducedYear { get; private set; }
    public int? RetiredYear { get; private set; }
    public string? Description { get; private set; }

    private ModeDefinition() { } // EF Core

    public static ModeDefinition Create(EconomyMode mode, int introducedYear, int? retiredYear,
        string? description = null, Guid? organizationId = null)
    {
        // Equal years are allowed, covering a mode introduced and retired in the same year; a null
        // RetiredYear means still in service.
        if (retiredYear.HasValue && retiredYear.Value < introducedYear)
            throw new ArgumentException("RetiredYear cannot precede IntroducedYear", nameof(retiredYear));

        // Spec §6.8 allows OrganizationId = NULL (canonical) or non-empty (org private). Reject the
        // illegal-but-representable Guid.Empty so it never silently becomes an invisible org scope.
        if (organizationId is Guid orgIdGuard && orgIdGuard == Guid.Empty)
            throw new ArgumentException("OrganizationId, when supplied, must be non-empty.", nameof(organizationId));

        return new ModeDefinition
        {
            OrganizationId = organizationId,
            ModeName = mode.ToString(),
            IntroducedYear = introducedYear,
            RetiredYear = retiredYear,
            Description = description,
            CreatedAt = DateTime.UtcNow
        };
    }
}
