using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// Modeled railroad facility per docs/design/operations_engine.md §3.2. The
/// operating-world counterpart to the physical <see cref="Block.Section"/>
/// (the track a train sits on):
///  - A <see cref="FacilityType.Block"/> facility's capacity invariant mirrors
///    <see cref="Block.Capacity"/>: <c>MaxCapacity</c> 1 makes it an exclusive
///    one-train-at-a-time stretch.
///  - A <see cref="FacilityType.Yard"/> keeps classic <see cref="ClassicConsistType"/>
///    parameters in <c>ParametersJson</c>.
///  - A <see cref="FacilityType.Staging"/> yard is a NAMED facility: the grid-engine
///    <c>Section</c> block refined into staging/loading/unloading subsections.
/// </summary>
public class Facility : BaseEntity, ITenantEntity
{
    /// <summary>
    /// Settable from outside, unlike the other identity fields, which only Create assigns.
    /// </summary>
    public Guid OrganizationId { get; set; }

    public Guid LayoutId { get; private set; }

    public string Name { get; private set; } = string.Empty;

    public string? Description { get; private set; }

    public FacilityType FacilityType { get; private set; }

    /// <summary>Graph node this facility anchors to (spatial binding).</summary>
    public Guid? AnchorNodeId { get; private set; }

    /// <summary>Train description admitted here; null = any train may enter.</summary>
    public Guid? TrainDescriptionId { get; private set; }

    /// <summary>MaxCapacity invariant (mirrors <c>Block.Capacity</c>): only one
    /// train in the Block at a time when this is 1.</summary>
    public int? MaxCapacity { get; private set; }

    /// <summary>null = any; Forward | Reverse | Both (operating_sessions.md §4.2).</summary>
    public string? AllowedDirection { get; private set; }

    /// <summary>Per-facility posted-speed override.</summary>
    public int? SpeedLimitMph { get; private set; }

    /// <summary>Default stop time at a staging/yard facility.</summary>
    public int? DefaultDwellTimeSeconds { get; private set; }

    /// <summary>
    /// Whether this facility is actively in use on the sensed layout. Enabled =
    /// a train may load here and may be dispatched INTO it (operations_engine.md
    /// §3.2; docs/design/industries_and_consists.md §3.5b). A disabled facility
    /// repels and is excluded from staging and arrival resolution. Distinct from
    /// soft-delete: a disabled facility still exists and blips.
    /// </summary>
    public bool IsEnabled { get; private set; } = true;

    /// <summary>Facility-specific parameters. For a Yard / Classic-consist facility
    /// this carries the classic consist parameters as JSON
    /// ({"roadLetter","roadWordToken","roadCode", + template knobs like
    /// "dispatchTooLong"|"dispatchTooEnd", "autoRedispatch"}), edited from the
    /// Organize → Facilities seam and consumed by the classic consist-creation
    /// path that is ported later. Null for block/normal facilities.</summary>
    public string? ParametersJson { get; private set; }

    private Facility() { }

    public static Facility Create(Guid organizationId, Guid layoutId, string name, FacilityType facilityType)
    {
        // Organization and layout ids must be non-empty, and the name is checked after trimming,
        // which is also the stored form.
        if (organizationId == Guid.Empty)
            throw new ArgumentException("OrganizationId is required.", nameof(organizationId));
        if (layoutId == Guid.Empty)
            throw new ArgumentException("LayoutId is required.", nameof(layoutId));
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Name is required.", nameof(name));
        var trimmed = name.Trim();
        // The limit applies to the trimmed name, so up to 200 characters plus surrounding
        // whitespace is accepted.
        if (trimmed.Length > 200)
            throw new ArgumentException("Name max 200 chars.", nameof(name));

        return new Facility
        {
            OrganizationId = organizationId,
            LayoutId = layoutId,
            Name = trimmed,
            FacilityType = facilityType,
            CreatedAt = DateTime.UtcNow,
        };
    }

    /// <summary>
    /// Description is stored exactly as passed, without trimming or blank-to-null normalization.
    /// </summary>
    public void SetDetails(string? description, bool isEnabled)
    {
        Description = description;
        IsEnabled = isEnabled;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Passing null clears the anchor; the id is not checked against any graph node here.
    /// </summary>
    public void SetAnchorNode(Guid? anchorNodeId)
    {
        AnchorNodeId = anchorNodeId;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Null removes the filter, so any train is admitted again.
    /// </summary>
    public void SetAdmissionFilter(Guid? trainDescriptionId)
    {
        TrainDescriptionId = trainDescriptionId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetOperatingLimits(
        int? maxCapacity,
        string? allowedDirection,
        int? speedLimitMph,
        int? defaultDwellTimeSeconds)
    {
        // Null leaves capacity unlimited; a set value must be at least 1, and 1 is the
        // one-train-at-a-time case.
        if (maxCapacity is < 1)
            throw new ArgumentException("MaxCapacity must be >= 1.", nameof(maxCapacity));
        // Zero is allowed; dwell time and direction are not validated, so negative dwell or any
        // direction text is stored.
        if (speedLimitMph is < 0)
            throw new ArgumentException("SpeedLimitMph must be non-negative.", nameof(speedLimitMph));
        // All four limits are replaced together, so omitted values are reset to null.
        MaxCapacity = maxCapacity;
        AllowedDirection = allowedDirection;
        SpeedLimitMph = speedLimitMph;
        DefaultDwellTimeSeconds = defaultDwellTimeSeconds;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>Set the facility-specific parameters blob (e.g. classic consist
    /// parameters for a Yard). Pass null to clear.</summary>
    public void SetParameters(string? parametersJson)
    {
        // Stored as passed; the JSON is not parsed or validated here.
        ParametersJson = parametersJson;
        UpdatedAt = DateTime.UtcNow;
    }
}
