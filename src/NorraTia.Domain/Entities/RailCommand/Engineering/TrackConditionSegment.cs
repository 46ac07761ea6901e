/*
 * Holds inspection counts for one track segment on a layout edge, together with metrics derived
 * from them. Create and RecordInspection check and store the raw counts. ApplyDerivedMetrics
 * stores scores computed elsewhere, range-checked but not recomputed here, and SetFraTrackClass
 * changes the class. The shared validators keep every count non-negative and defective ties at or
 * below total ties. RecordInspection leaves the derived metrics untouched, so they can describe an
 * earlier inspection until ApplyDerivedMetrics runs again; compare DerivedAt with LastInspectedAt.
 */
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand.Engineering;

/// <summary>
/// Per-segment roll-up of track condition and FRA class.
/// </summary>
public class TrackConditionSegment : BaseEntity, ITenantEntity
{
    public Guid LayoutId { get; private set; }

    public Guid EdgeId { get; private set; }
    public virtual LayoutGraphEdge Edge { get; private set; } = null!;

    /// <summary>1-5, FRA class.</summary>
    public int FraTrackClass { get; private set; }

    public int DefectCount { get; private set; }
    public int DefectiveTieCount { get; private set; }
    public int TotalTieCount { get; private set; }
    public int GeometryExceptionCount { get; private set; }
    public DateTime? LastInspectedAt { get; private set; }
    public decimal SegmentLengthFt { get; private set; }

    /// <summary>Optional cross-reference to a related edge.</summary>
    public Guid? CrossEdgeId { get; private set; }

    // --- Derived metrics (written by the TQI/TCI reconcile pass) ---

    /// <summary>TQI 0-100. Null until the reconcile pass computes it.</summary>
    public decimal? TqiScore { get; private set; }

    /// <summary>TCI 0-100. Null until computed.</summary>
    public decimal? TieConditionIndexPct { get; private set; }

    /// <summary>Defect density. Null until computed.</summary>
    public decimal? DefectDensity { get; private set; }

    /// <summary>
    /// The time the derived metrics were stored; null while they have never been applied.
    /// </summary>
    public DateTime? DerivedAt { get; private set; }

    public Guid OrganizationId { get; set; }

    private TrackConditionSegment() { }

    public static TrackConditionSegment Create(
        Guid organizationId,
        Guid layoutId,
        Guid edgeId,
        int fraTrackClass,
        decimal segmentLengthFt,
        int totalTieCount = 0,
        int defectiveTieCount = 0,
        int defectCount = 0,
        int geometryExceptionCount = 0,
        DateTime? lastInspectedAt = null,
        Guid? crossEdgeId = null)
    {
        // Only classes 1 through 5 pass; 0 or 6 throws.
        if (fraTrackClass is < 1 or > 5) throw new ArgumentException("FraTrackClass must be in [1, 5]", nameof(fraTrackClass));
        if (segmentLengthFt < 0) throw new ArgumentException("SegmentLengthFt must be >= 0", nameof(segmentLengthFt));
        // Tie counts default to 0, so a segment with no tie data passes with 0 of 0 defective.
        ValidateTieCounts(defectiveTieCount, totalTieCount);
        ValidateNonNegative(defectCount, nameof(defectCount));
        ValidateNonNegative(geometryExceptionCount, nameof(geometryExceptionCount));

        return new TrackConditionSegment
        {
            OrganizationId = organizationId,
            LayoutId = layoutId,
            EdgeId = edgeId,
            FraTrackClass = fraTrackClass,
            SegmentLengthFt = segmentLengthFt,
            TotalTieCount = totalTieCount,
            DefectiveTieCount = defectiveTieCount,
            DefectCount = defectCount,
            GeometryExceptionCount = geometryExceptionCount,
            LastInspectedAt = lastInspectedAt,
            CrossEdgeId = crossEdgeId,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Records a fresh inspection — the tie counts and defect baseline that feed the
    /// TQI/TCI reconcile pass.
    /// </summary>
    public void RecordInspection(int defectCount, int defectiveTieCount, int totalTieCount, int geometryExceptionCount, DateTime? inspectedAt = null)
    {
        ValidateNonNegative(defectCount, nameof(defectCount));
        ValidateTieCounts(defectiveTieCount, totalTieCount);
        ValidateNonNegative(geometryExceptionCount, nameof(geometryExceptionCount));

        // Counts are replaced, not added, so each inspection overwrites the previous baseline.
        DefectCount = defectCount;
        DefectiveTieCount = defectiveTieCount;
        TotalTieCount = totalTieCount;
        GeometryExceptionCount = geometryExceptionCount;
        // A null inspectedAt means now in UTC. A given time is stored even if it is earlier than
        // the previous LastInspectedAt.
        LastInspectedAt = inspectedAt ?? DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>Stores the reconcile pass's derived metrics onto the segment.</summary>
    public void ApplyDerivedMetrics(decimal tqiScore, decimal tieConditionIndexPct, decimal defectDensity, DateTime? derivedAt = null)
    {
        // The bounds are inclusive: 0 and 100 pass, and 100.5 throws. All three checks run before
        // any field changes, so a failing call leaves the earlier metrics intact.
        if (tqiScore is < 0 or > 100) throw new ArgumentException("TqiScore must be in [0, 100]", nameof(tqiScore));
        if (tieConditionIndexPct is < 0 or > 100) throw new ArgumentException("TieConditionIndexPct must be in [0, 100]", nameof(tieConditionIndexPct));
        if (defectDensity < 0) throw new ArgumentException("DefectDensity must be >= 0", nameof(defectDensity));

        TqiScore = tqiScore;
        TieConditionIndexPct = tieConditionIndexPct;
        DefectDensity = defectDensity;
        DerivedAt = derivedAt ?? DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetFraTrackClass(int fraTrackClass)
    {
        if (fraTrackClass is < 1 or > 5) throw new ArgumentException("FraTrackClass must be in [1, 5]", nameof(fraTrackClass));
        FraTrackClass = fraTrackClass;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// The supplied name serves as both message text and ParamName, so the exception points at the
    /// caller's argument.
    /// </summary>
    private static void ValidateNonNegative(int value, string name)
    {
        if (value < 0) throw new ArgumentException($"{name} must be >= 0", name);
    }

    private static void ValidateTieCounts(int defectiveTieCount, int totalTieCount)
    {
        ValidateNonNegative(defectiveTieCount, nameof(defectiveTieCount));
        ValidateNonNegative(totalTieCount, nameof(totalTieCount));
        // Example: 12 defective of 10 total throws, while 10 of 10 passes.
        if (defectiveTieCount > totalTieCount) throw new ArgumentException("DefectiveTieCount cannot exceed TotalTieCount", nameof(defectiveTieCount));
    }
}
