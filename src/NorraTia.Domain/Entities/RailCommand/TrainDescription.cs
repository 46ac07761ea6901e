/*
 * Holds a train make-up rule and guards which settings apply to each Type. Create and Rename apply
 * the same name rule, trimming first and then capping the length at 120. The length, weight, speed
 * and conditions setters each call RequireExtended first, so on a Simple description they throw
 * InvalidOperationException and leave every field unchanged. The numeric setters then pass through
 * ValidateBounds, which rejects negatives and inverted ranges. Type is fixed at creation because
 * no method changes it.
 */
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// A train's make-up rule: a parent owning its entries on both kinds, Simple (entries only) and
/// Extended (entries + constraints + optional pattern lines).
/// </summary>
public class TrainDescription : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; private set; }
    public string Name { get; private set; } = string.Empty;
    public TrainDescriptionType Type { get; private set; }
    public TrainDescriptionIncludeMode IncludeMode { get; private set; }
    /// <summary>Nullable constraint columns — Extended only; null = unconstrained.</summary>
    public int? MinLengthMm { get; private set; }
    public int? MaxLengthMm { get; private set; }
    public int? MinWeightKg { get; private set; }
    public int? MaxWeightKg { get; private set; }
    public int? MinSpeedMph { get; private set; }
    public int? MaxSpeedMph { get; private set; }
    /// <summary>Opaque JSON blob stored verbatim.</summary>
    public string? ConditionsJson { get; private set; }

    /// <summary>Entries and pattern lines owned by this description — no reverse navigation.</summary>
    public virtual ICollection<TrainDescriptionEntry> Entries { get; private set; }
        = new List<TrainDescriptionEntry>();
    /// <summary>
    /// Both collections start empty and have private setters; no method in this class adds to them,
    /// so entries and lines are attached through the collections themselves.
    /// </summary>
    public virtual ICollection<TrainDescriptionPatternLine> PatternLines { get; private set; }
        = new List<TrainDescriptionPatternLine>();

    private TrainDescription() { }

    public static TrainDescription Create(
        Guid organizationId,
        Guid layoutId,
        string name,
        TrainDescriptionType type,
        TrainDescriptionIncludeMode includeMode)
    {
        if (organizationId == Guid.Empty) throw new ArgumentException("OrganizationId is required.", nameof(organizationId));
        if (layoutId == Guid.Empty) throw new ArgumentException("LayoutId is required.", nameof(layoutId));
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Name is required.", nameof(name));
        // The length is checked after trimming, so "  Coal drag  " is stored as the nine-character
        // "Coal drag", and surrounding spaces never count toward the 120 limit.
        var normalized = name.Trim();
        if (normalized.Length > 120) throw new ArgumentException("Name max 120 chars.", nameof(name));

        return new TrainDescription
        {
            OrganizationId = organizationId,
            LayoutId = layoutId,
            Name = normalized,
            Type = type,
            IncludeMode = includeMode,
            CreatedAt = System.DateTime.UtcNow,
        };
    }

    public void Rename(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Name is required.", nameof(name));
        var normalized = name.Trim();
        if (normalized.Length > 120) throw new ArgumentException("Name max 120 chars.", nameof(name));
        Name = normalized;
        UpdatedAt = System.DateTime.UtcNow;
    }

    /// <summary>
    /// Unlike the constraint setters, this one does not call RequireExtended, so it works on Simple
    /// and Extended descriptions alike.
    /// </summary>
    public void SetIncludeMode(TrainDescriptionIncludeMode includeMode)
    {
        IncludeMode = includeMode;
        UpdatedAt = System.DateTime.UtcNow;
    }

    /// <summary>
    /// Passing both values as null clears the constraint; (null, 900) leaves only an upper bound.
    /// </summary>
    public void SetLengthConstraint(int? minLengthMm, int? maxLengthMm)
    {
        RequireExtended();
        // The reported parameter name is always the min argument, even when only the max value is
        // negative.
        ValidateBounds(minLengthMm, maxLengthMm, nameof(minLengthMm));
        MinLengthMm = minLengthMm;
        MaxLengthMm = maxLengthMm;
        UpdatedAt = System.DateTime.UtcNow;
    }

    public void SetWeightConstraint(int? minWeightKg, int? maxWeightKg)
    {
        RequireExtended();
        ValidateBounds(minWeightKg, maxWeightKg, nameof(minWeightKg));
        MinWeightKg = minWeightKg;
        MaxWeightKg = maxWeightKg;
        UpdatedAt = System.DateTime.UtcNow;
    }

    public void SetSpeedConstraint(int? minSpeedMph, int? maxSpeedMph)
    {
        RequireExtended();
        ValidateBounds(minSpeedMph, maxSpeedMph, nameof(minSpeedMph));
        MinSpeedMph = minSpeedMph;
        MaxSpeedMph = maxSpeedMph;
        UpdatedAt = System.DateTime.UtcNow;
    }

    /// <summary>
    /// The JSON is neither parsed nor validated; null clears it.
    /// </summary>
    public void SetConditions(string? conditionsJson)
    {
        RequireExtended();
        ConditionsJson = conditionsJson;
        UpdatedAt = System.DateTime.UtcNow;
    }

    private void RequireExtended()
    {
        if (Type != TrainDescriptionType.Extended)
            throw new InvalidOperationException("Constraints and patterns are Extended-only; a Simple description is just its entry set (ADR-0203).");
    }

    /// <summary>Negative bounds and min &gt; max are both rejected.</summary>
    private static void ValidateBounds(int? min, int? max, string paramName)
    {
        // (-1, 5) fails this check; (10, 5) passes it and fails the next one; (5, 5) and (null, 5)
        // pass both.
        if ((min.HasValue && min.Value < 0) || (max.HasValue && max.Value < 0))
            throw new ArgumentException("Bounds must be non-negative.", paramName);
        if (min.HasValue && max.HasValue && min.Value > max.Value)
            throw new ArgumentException("Min must not exceed max.", paramName);
    }
}
