using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// Era-seeded, per-organization, modeler-overridable threshold for the Incident Engine.
/// A row with a null OrganizationId is the neutral seed; a non-null one is an organization override.
/// </summary>
[ModelerOverride]
public class IncidentThreshold : BaseEntity, IModelerOverrideEntity
{
    /// <summary>
    /// null = the neutral default seed row.
    /// Non-null = this organization's modeler override.
    /// </summary>
    public Guid? OrganizationId { get; private set; }

    public RailroadEra Era { get; private set; }

    public IncidentThresholdKey ThresholdKey { get; private set; }

    public decimal Value { get; private set; }

    /// <summary>
    /// Human-readable origin note.
    /// </summary>
    public string? Notes { get; private set; }

    private IncidentThreshold() { }

    /// <summary>
    /// Factory for the neutral seed row (OrganizationId == null) or an org-scoped override.
    /// An empty OrganizationId, when supplied, is rejected.
    /// </summary>
    public static IncidentThreshold Create(
        RailroadEra era,
        IncidentThresholdKey thresholdKey,
        decimal value,
        string? notes = null,
        Guid? organizationId = null)
    {
        // Zero is a valid threshold; only negative values are rejected.
        if (value < 0)
            throw new ArgumentException("Value must be >= 0", nameof(value));

        // Guid.Empty would be indistinguishable from neither the seed nor a real organization, so
        // a supplied value must be a real Guid.
        if (organizationId.HasValue && organizationId.Value == Guid.Empty)
            throw new ArgumentException("OrganizationId, when supplied, must be non-empty.", nameof(organizationId));

        return new IncidentThreshold
        {
            OrganizationId = organizationId,
            Era = era,
            ThresholdKey = thresholdKey,
            Value = value,
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
            CreatedAt = DateTime.UtcNow
        };
    }

    public void UpdateValue(decimal value)
    {
        if (value < 0)
            throw new ArgumentException("Value must be >= 0", nameof(value));
        Value = value;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateNotes(string? notes)
    {
        Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
        UpdatedAt = DateTime.UtcNow;
    }
}
