/*
 * Holds a physics default for either a car subtype in a loaded or empty state, or a diesel
 * locomotive class, optionally narrowed to one organization, one layout and an era window. Two
 * static factories validate their input, normalize the identity code, and fill only the fields for
 * their kind, leaving the other kind's fields null. Both factories run the shared
 * ValidateEraWindow and ValidateScope checks before building the object, and they stamp CreatedAt
 * in UTC. AppliesToEra lets a caller filter candidate rows by era, and treats a missing bound as
 * open-ended.
 */
using System.Text.Json;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// OPTIONAL class-level physics defaults. Falls back to silhouette defaults if no
/// class default exists for a given SubType code.
/// </summary>
public class PhysicsClassDefault : BaseEntity
{
    /// <summary>
    /// Tells which group of nullable fields is filled: the car factory sets only the car fields and
    /// the locomotive factory sets only the locomotive fields.
    /// </summary>
    public PhysicsProfileKind Kind { get; private set; }

    /// <summary>Null = applies to all organizations (global seed data).</summary>
    public Guid? OrganizationId { get; private set; }

    /// <summary>Null = applies to all layouts in the org.</summary>
    public Guid? LayoutId { get; private set; }

    // ===== Car identity (only for Kind = Car) =====
    public string? SubTypeCode { get; private set; }
    /// <summary>
    /// Set only by the car factory, so loaded and empty versions of the same subtype are separate
    /// rows.
    /// </summary>
    public bool? IsLoaded { get; private set; }

    // ===== Locomotive identity (only for Kind = DieselLoco) =====
    public string? LocomotiveClassCode { get; private set; }

    /// <summary>Null = applies regardless of era. Set for steam vs diesel distinction.</summary>
    public RailroadEra? EarliestEra { get; private set; }
    /// <summary>
    /// Inclusive upper bound on the enum's ordering; with EarliestEra it forms the window that
    /// AppliesToEra checks.
    /// </summary>
    public RailroadEra? LatestEra { get; private set; }

    // ===== Car physics (Davis Equation per FRA) =====
    public decimal? DavisA { get; private set; }
    public decimal? DavisB { get; private set; }
    public decimal? DavisC { get; private set; }
    public int? BrakeShoeForcePerPsi { get; private set; }

    // ===== Locomotive physics (from NOC tables, HOG-converted) =====
    public int? StartingTeLbf { get; private set; }
    public int? ContinuousTeLbf { get; private set; }
    public decimal? TransitionSpeedMph { get; private set; }
    public int? Horsepower { get; private set; }
    public int? WeightOnDriversLbs { get; private set; }
    public decimal? AdhesionCoefficient { get; private set; }
    public int? DynamicBrakeMaxLbf { get; private set; }
    public int? IndependentBrakeMaxLbf { get; private set; }

    /// <summary>JSON array of 9 notch fractions, e.g. "[0,0.11,0.22,...,1.0]"</summary>
    public string? NotchTeFractionsJson { get; private set; }

    public string? SourceReference { get; private set; }

    /// <summary>
    /// Because every setter is private, the object initializers in the two factories are the only
    /// code here that assigns the properties.
    /// </summary>
    private PhysicsClassDefault() { } // EF Core

    /// <summary>
    /// Rejects a blank subtype code or any negative Davis coefficient; zero coefficients pass. The
    /// code is trimmed and upper-cased with invariant culture, so " ab " is stored as "AB".
    /// </summary>
    public static PhysicsClassDefault CreateCarDefault(
        string subTypeCode,
        bool isLoaded,
        decimal davisA,
        decimal davisB,
        decimal davisC,
        int brakeShoeForcePerPsi,
        string sourceReference,
        RailroadEra? earliestEra = null,
        RailroadEra? latestEra = null,
        Guid? organizationId = null,
        Guid? layoutId = null)
    {
        if (string.IsNullOrWhiteSpace(subTypeCode))
            throw new ArgumentException("SubType code required", nameof(subTypeCode));
        if (davisA < 0 || davisB < 0 || davisC < 0)
            throw new ArgumentException("Davis coefficients must be non-negative");

        // These checks run before construction, so invalid input throws and no entity is returned.
        ValidateEraWindow(earliestEra, latestEra);
        ValidateScope(organizationId, layoutId);

        return new PhysicsClassDefault
        {
            Kind = PhysicsProfileKind.Car,
            SubTypeCode = subTypeCode.Trim().ToUpperInvariant(),
            IsLoaded = isLoaded,
            DavisA = davisA,
            DavisB = davisB,
            DavisC = davisC,
            BrakeShoeForcePerPsi = brakeShoeForcePerPsi,
            SourceReference = sourceReference,
            EarliestEra = earliestEra,
            LatestEra = latestEra,
            OrganizationId = organizationId,
            LayoutId = layoutId,
            CreatedAt = DateTime.UtcNow
        };
    }

    public static PhysicsClassDefault CreateDieselLocoDefault(
        string locomotiveClassCode,
        int startingTeLbf,
        int continuousTeLbf,
        decimal transitionSpeedMph,
        int horsepower,
        int weightOnDriversLbs,
        decimal adhesionCoefficient,
        int dynamicBrakeMaxLbf,
        int independentBrakeMaxLbf,
        IReadOnlyList<double> notchTeFractions,
        string sourceReference,
        RailroadEra? earliestEra = null,
        RailroadEra? latestEra = null,
        Guid? organizationId = null,
        Guid? layoutId = null)
    {
        if (string.IsNullOrWhiteSpace(locomotiveClassCode))
            throw new ArgumentException("Locomotive class code required", nameof(locomotiveClassCode));
        // The null and count check comes first, so the range check below never runs on a null
        // list.
        if (notchTeFractions == null || notchTeFractions.Count != 9)
            throw new ArgumentException("Exactly 9 notch fractions required", nameof(notchTeFractions));
        // Both bounds are inclusive: 0.0 and 1.0 pass, while 1.01 or -0.1 throws. The order of the
        // nine values is not checked.
        if (notchTeFractions.Any(f => f < 0.0 || f > 1.0))
            throw new ArgumentException("Notch fractions must each be 0.0..1.0", nameof(notchTeFractions));
        // Uses the same inclusive 0 to 1 range as the notch fractions, but on decimal.
        if (adhesionCoefficient < 0m || adhesionCoefficient > 1m)
            throw new ArgumentException("Adhesion coefficient must be 0.0..1.0", nameof(adhesionCoefficient));

        ValidateEraWindow(earliestEra, latestEra);
        ValidateScope(organizationId, layoutId);

        // The fraction list is stored as a JSON array through System.Text.Json, so nine doubles
        // become one string column such as "[0,0.5,...,1]".
        return new PhysicsClassDefault
        {
            Kind = PhysicsProfileKind.DieselLoco,
            LocomotiveClassCode = locomotiveClassCode.Trim().ToUpperInvariant(),
            StartingTeLbf = startingTeLbf,
            ContinuousTeLbf = continuousTeLbf,
            TransitionSpeedMph = transitionSpeedMph,
            Horsepower = horsepower,
            WeightOnDriversLbs = weightOnDriversLbs,
            AdhesionCoefficient = adhesionCoefficient,
            DynamicBrakeMaxLbf = dynamicBrakeMaxLbf,
            IndependentBrakeMaxLbf = independentBrakeMaxLbf,
            NotchTeFractionsJson = JsonSerializer.Serialize(notchTeFractions),
            SourceReference = sourceReference,
            EarliestEra = earliestEra,
            LatestEra = latestEra,
            OrganizationId = organizationId,
            LayoutId = layoutId,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Both bounds are inclusive, and a null bound is ignored. With only EarliestEra set, that era
    /// and every later one return true; with neither set, every era returns true.
    /// </summary>
    public bool AppliesToEra(RailroadEra era)
    {
        if (EarliestEra.HasValue && era < EarliestEra.Value) return false;
        if (LatestEra.HasValue && era > LatestEra.Value) return false;
        return true;
    }

    /// <summary>
    /// Throws only when both bounds are set and reversed. Equal bounds are allowed and limit the
    /// row to a single era.
    /// </summary>
    private static void ValidateEraWindow(RailroadEra? earliestEra, RailroadEra? latestEra)
    {
        if (earliestEra.HasValue && latestEra.HasValue && latestEra.Value < earliestEra.Value)
            throw new ArgumentException($"LatestEra ({latestEra}) must be >= EarliestEra ({earliestEra})", nameof(latestEra));
    }

    /// <summary>
    /// Guid.Empty is rejected, so null is the only way to mean global or all layouts. The two ids
    /// are checked independently of each other.
    /// </summary>
    private static void ValidateScope(Guid? organizationId, Guid? layoutId)
    {
        if (organizationId.HasValue && organizationId.Value == Guid.Empty)
            throw new ArgumentException("OrganizationId must be null (global) or a non-empty GUID", nameof(organizationId));
        if (layoutId.HasValue && layoutId.Value == Guid.Empty)
            throw new ArgumentException("LayoutId must be null (all layouts) or a non-empty GUID", nameof(layoutId));
    }
}
