using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand.Engineering;

/// <summary>
/// Era-graded thresholds for the engineering dashboard bands
/// (modeler-override tier, see <see cref="IModelerOverrideEntity"/>).
///
/// One row per (Era, BandKind) per Organization. The row's <see cref="OrganizationId"/>
/// selects the tier:
/// <list type="bullet">
/// <item><description><b>Global default</b> — OrganizationId = null.</description></item>
/// <item><description><b>Org override</b> — OrganizationId = a tenant id. Overlays the
/// matching global default for that tenant only.</description></item>
/// </list>
/// </summary>
public class EngineeringThresholdByEra : BaseEntity, IModelerOverrideEntity
{
    public Guid? OrganizationId { get; private set; }

    public RailroadEra Era { get; private set; }
    public EngineeringBandKind BandKind { get; private set; }

    /// <summary>Green/amber boundary — values at-or-below this band are GREEN.</summary>
    public decimal GreenMax { get; private set; }

    /// <summary>Amber/red boundary.</summary>
    public decimal AmberMax { get; private set; }

    /// <summary>Target the band chart renders against. Optional.</summary>
    public decimal? TargetValue { get; private set; }

    /// <summary>Geometry weight on the composite TQI score. Only meaningful on the TQI band row.</summary>
    public decimal? GeometryWeight { get; private set; }

    /// <summary>Tie-defect weight on the composite TQI score. Only meaningful on the TQI band row.</summary>
    public decimal? TieDefectWeight { get; private set; }

    /// <summary>FRA class penalty applied to the composite TQI score. Only meaningful on the TQI band row.</summary>
    public decimal? FraClassPenalty { get; private set; }

    public string? Notes { get; private set; }

    private EngineeringThresholdByEra() { }

    /// <summary>
    /// Only the band pair and the tenant id are validated. Weights, penalty and target are stored
    /// as given.
    /// </summary>
    public static EngineeringThresholdByEra Create(
        RailroadEra era,
        EngineeringBandKind bandKind,
        decimal greenMax,
        decimal amberMax,
        decimal? targetValue = null,
        decimal? geometryWeight = null,
        decimal? tieDefectWeight = null,
        decimal? fraClassPenalty = null,
        string? notes = null,
        Guid? organizationId = null)
    {
        ValidateBands(greenMax, amberMax);
        // An explicit Guid.Empty is rejected because a null OrganizationId already marks the
        // global default tier.
        if (organizationId.HasValue && organizationId.Value == Guid.Empty)
            throw new ArgumentException("OrganizationId, when supplied, must be non-empty.", nameof(organizationId));

        return new EngineeringThresholdByEra
        {
            OrganizationId = organizationId,
            Era = era,
            BandKind = bandKind,
            GreenMax = greenMax,
            AmberMax = amberMax,
            TargetValue = targetValue,
            GeometryWeight = geometryWeight,
            TieDefectWeight = tieDefectWeight,
            FraClassPenalty = fraClassPenalty,
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// This goes through the same band check as Create, so an update cannot store a pair that
    /// Create would reject.
    /// </summary>
    public void UpdateBands(decimal greenMax, decimal amberMax)
    {
        ValidateBands(greenMax, amberMax);
        GreenMax = greenMax;
        AmberMax = amberMax;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// All three values are replaced together, so passing null for one clears it.
    /// </summary>
    public void UpdateTqiWeights(decimal? geometryWeight, decimal? tieDefectWeight, decimal? fraClassPenalty)
    {
        GeometryWeight = geometryWeight;
        TieDefectWeight = tieDefectWeight;
        FraClassPenalty = fraClassPenalty;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateTargetValue(decimal? targetValue)
    {
        TargetValue = targetValue;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateNotes(string? notes)
    {
        Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Only non-negativity and inequality are checked. AmberMax is not required to exceed GreenMax,
    /// so a pair such as green 10 with amber 5 passes.
    /// </summary>
    private static void ValidateBands(decimal greenMax, decimal amberMax)
    {
        if (greenMax < 0) throw new ArgumentException("GreenMax must be >= 0", nameof(greenMax));
        if (amberMax < 0) throw new ArgumentException("AmberMax must be >= 0", nameof(amberMax));
        if (greenMax == amberMax)
            throw new ArgumentException("GreenMax and AmberMax must differ (a zero-width amber band is invalid).");
    }
}
