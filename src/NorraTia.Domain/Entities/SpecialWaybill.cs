using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Special waybill reservation: the operator declares "this car is
/// special, route as follows". Rows accumulate as a forensic record.
/// </summary>
public class SpecialWaybill : BaseEntity, ITenantEntity
{
    /// <summary>
    /// Public setter for ITenantEntity; the other keys are private.
    /// </summary>
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;

    public Guid CarCardId { get; private set; }
    public virtual CarCard CarCard { get; private set; } = null!;

    public Guid? OriginIndustryId { get; private set; }
    public virtual LayoutIndustry? OriginIndustry { get; private set; }

    public Guid? DestinationIndustryId { get; private set; }
    public virtual LayoutIndustry? DestinationIndustry { get; private set; }

    /// <summary>
    /// Commodity code. Trimmed at construction; null when
    /// blank.
    /// </summary>
    public string? Commodity { get; private set; }

    /// <summary>
    /// Why the override exists. Free-form operator string —
    /// "emergency reroute", "lease handoff", "demo", etc.
    /// </summary>
    public string? Reason { get; private set; }

    /// <summary>
    /// IssuedAt may be supplied by the caller and is not checked against the clock, so past or
    /// future issue times are accepted.
    /// </summary>
    public DateTime IssuedAt { get; private set; }
    public DateTime? CompletedAt { get; private set; }

    /// <summary>
    /// True until <see cref="Complete"/> fires or the row is deleted.
    /// Once completed, the row remains as a forensic record but is no
    /// longer "active".
    /// </summary>
    public bool IsActive => CompletedAt is null && DeletedAt is null;

    // EF Core constructor
    private SpecialWaybill() : base() { }

    public static SpecialWaybill Create(
        Guid organizationId,
        Guid carCardId,
        string reason,
        Guid? originIndustryId = null,
        Guid? destinationIndustryId = null,
        string? commodity = null,
        DateTime? issuedAt = null)
    {
        // Reason is not required: a blank reason is stored as null despite being a non-null
        // parameter.
        if (organizationId == Guid.Empty)
            throw new ArgumentException("Organization is required", nameof(organizationId));
        if (carCardId == Guid.Empty)
            throw new ArgumentException("CarCard is required", nameof(carCardId));

        // Origin and destination industries are optional and not checked against each other, so
        // both may be the same or absent.
        return new SpecialWaybill
        {
            OrganizationId = organizationId,
            CarCardId = carCardId,
            OriginIndustryId = originIndustryId,
            DestinationIndustryId = destinationIndustryId,
            Commodity = string.IsNullOrWhiteSpace(commodity) ? null : commodity.Trim(),
            Reason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim(),
            IssuedAt = issuedAt ?? DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Marks the override as completed — the car has reached its
    /// target / the reservation has been fulfilled. Idempotent.
    /// </summary>
    public void Complete()
    {
        // A second call returns early, so the first completion time and UpdatedAt are kept.
        if (CompletedAt.HasValue) return;
        CompletedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Updates the mutable fields only; OrganizationId/CarCardId/IssuedAt
    /// are immutable once issued (forensic record).
    /// </summary>
    public void Update(
        Guid? originIndustryId,
        Guid? destinationIndustryId,
        string? commodity,
        string? reason)
    {
        // Updates to a completed row are ignored rather than rejected, so callers get no signal
        // that nothing changed.
        if (CompletedAt.HasValue) return; // immutable once completed
        // Null arguments clear the industries, so callers must pass current values to keep them.
        OriginIndustryId = originIndustryId;
        DestinationIndustryId = destinationIndustryId;
        Commodity = string.IsNullOrWhiteSpace(commodity) ? null : commodity.Trim();
        Reason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
        UpdatedAt = DateTime.UtcNow;
    }
}
