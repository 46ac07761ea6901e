namespace NorraTia.Domain.Entities.Economy;

using NorraTia.SharedKernel;

/// <summary>
/// A named 12-value seasonal multiplier curve shared by industry capabilities
/// (REFACTORING_SPEC §6.6) — e.g. "GrainHarvest". Curves live in
/// reference data as JSON, not enum-backed.
/// </summary>
public class IndustrySeasonalProfile : BaseEntity, IModelerOverrideEntity
{
    public string Name { get; private set; } = string.Empty;
    /// <summary>JSON array of 12 monthly multipliers (Jan..Dec).</summary>
    public string MonthlyMultipliersJson { get; private set; } = string.Empty;
    public Guid? OrganizationId { get; private set; }

    private IndustrySeasonalProfile() { } // EF Core

    public static IndustrySeasonalProfile Create(string name, string monthlyMultipliersJson, Guid? organizationId = null)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Name required", nameof(name));
        // Only emptiness is checked; the text is not parsed, so a wrong count or malformed JSON
        // gets past Create.
        if (string.IsNullOrWhiteSpace(monthlyMultipliersJson)) throw new ArgumentException("MultipliersJson required", nameof(monthlyMultipliersJson));

        return new IndustrySeasonalProfile
        {
            Name = name,
            MonthlyMultipliersJson = monthlyMultipliersJson,
            OrganizationId = organizationId,
            CreatedAt = DateTime.UtcNow
        };
    }
}
