using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// An identifier by which a single underlying vehicle has gone — one row per
/// (prototype, reporting mark, road number/global identifier) combination.
/// Distinct from <see cref="PrototypeEquipment"/> (the spec/class) and
/// <see cref="RollingStock"/> (the individual vehicle): an alias is one of the
/// possibly many identifiers that vehicle has carried over its life, all
/// referring to the same physical underlying vehicle.
/// </summary>
public class PrototypeEquipmentAlias : BaseEntity
{
    /// <summary>
    /// The prototype id can change later through Repoint, so this link is not fixed for the life of
    /// the alias.
    /// </summary>
    public Guid PrototypeEquipmentId { get; private set; }

    /// <summary>
    /// Identification system of the alias, stored as text.
    /// </summary>
    public string IdentificationSystem { get; private set; } = string.Empty;

    // AAR
    public string? ReportingMark { get; private set; }
    public string? RoadNumber { get; private set; }

    // UIC / intl
    public string? GlobalIdentifier { get; private set; }

    // Operating company
    public string? Operator { get; private set; }

    // Era window
    public int? EraStart { get; private set; }
    public int? EraEnd { get; private set; }

    /// <summary>
    /// True for the primary identifier of the vehicle.
    /// </summary>
    public bool IsPrimary { get; private set; }

    /// <summary>
    /// The private constructor forces creation through Create.
    /// </summary>
    private PrototypeEquipmentAlias() { }

    public static PrototypeEquipmentAlias Create(
        Guid prototypeEquipmentId,
        string identificationSystem,
        string? reportingMark = null,
        string? roadNumber = null,
        string? globalIdentifier = null,
        string? @operator = null,
        int? eraStart = null,
        int? eraEnd = null,
        bool isPrimary = false)
    {
        // The text fields are trimmed and the era years are stored as given. Nothing here checks
        // that EraStart is not after EraEnd, that the system text is valid, or that only one alias
        // per prototype is primary.
        return new PrototypeEquipmentAlias
        {
            PrototypeEquipmentId = prototypeEquipmentId,
            IdentificationSystem = identificationSystem,
            ReportingMark = reportingMark?.Trim(),
            RoadNumber = roadNumber?.Trim(),
            GlobalIdentifier = globalIdentifier?.Trim(),
            Operator = @operator?.Trim(),
            EraStart = eraStart,
            EraEnd = eraEnd,
            IsPrimary = isPrimary,
        };
    }

    /// <summary>
    /// Only this row changes. Clearing the primary flag on the prototype's other aliases is left to
    /// the caller.
    /// </summary>
    public void SetPrimary(bool isPrimary)
    {
        IsPrimary = isPrimary;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Re-homes this alias to a different prototype.
    /// </summary>
    public void Repoint(Guid prototypeEquipmentId)
    {
        // Only the foreign key changes; IsPrimary is kept, so the target prototype can end up with
        // two primary aliases.
        PrototypeEquipmentId = prototypeEquipmentId;
        UpdatedAt = DateTime.UtcNow;
    }
}
