using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// Durable driver-configuration change event — the persistence seam for the
/// driver-configuration tier (docs/design/driver_configuration.md §9). Two
/// kinds of change land here; neither is a close-and-reopen of the driving
/// connection, so the live, traced session survives untouched:
///
///  * A same-driver <b>config change</b> (§4.2) — a curve or BaseSpeed applied
///    by <c>IDriverConfig.Apply</c>, recorded with the state before and after.
///  * An HS-1 <b>learn-mode outcome</b> (§4.5) — learned data reported by a
///    <c>LearnableDriver</c> and written back, recorded as <see cref="Source"/>
///    = "learn" with <see cref="LearnState"/> = Learned or Failed. A failed or
///    cancelled learn leaves the stored curves as last-known-good; only a
///    Learned outcome changes what the driver is configured with.
///
/// Modeler-scoped (RC-TRACK): the plug-and-play compatibility model changes no
/// PelvaVan-wide schema, so these rows live under the `rc` schema alongside the
/// RC-009/015/016 tables and are tagged for the cutover bundle.
/// </summary>
public class DriverConfigChangeAudit : BaseEntity, IModelerOverrideEntity
{
    /// <summary>Tenant that owns this record. Null = visible to all tenants (seeded).</summary>
    public Guid? OrganizationId { get; private set; }

    public Guid LayoutId { get; private set; }

    /// <summary>The hardware-connection row whose driver configuration changed.</summary>
    public Guid LayoutHardwareConnectionId { get; private set; }

    /// <summary>1-based multiplexer slot (1..LayoutHardwareConnection.LocoNetSlot). Null when not applicable.</summary>
    public int? SlotNumber { get; private set; }

    /// <summary>Driver before the change. Null for rows written before this entity existed.</summary>
    public string? FromDriverType { get; private set; }

    public string? ToDriverType { get; private set; }

    public string? FromConnectionString { get; private set; }

    public string? ToConnectionString { get; private set; }

    /// <summary>Serialized driver configuration (JSON) before the change.</summary>
    public string? FromDriverConfig { get; private set; }

    /// <summary>Serialized driver configuration (JSON) after the change.</summary>
    public string? ToDriverConfig { get; private set; }

    /// <summary>Learn-state outcome — carried so the change integrates with the Learn-state lifecycle (§4.5).</summary>
    public HardwareLearnState LearnState { get; private set; }

    /// <summary>
    /// What produced this change — e.g. "config" for a same-driver config
    /// change, or a learn outcome's source. Required; capped at MaxSourceLength.
    /// </summary>
    public string Source { get; private set; } = string.Empty;

    public const int MaxSourceLength = 50;

    /// <summary>Operator/diagnostic note. Optional; capped at MaxNoteLength.</summary>
    public string? Note { get; private set; }

    public const int MaxNoteLength = 500;

    /// <summary>When the change occurred (UTC).</summary>
    public DateTime OccurredAt { get; private set; }

    private DriverConfigChangeAudit() { }

    /// <summary>
    /// Record a driver-configuration change. Normalizes driver-type and
    /// connection-string text to a trimmed non-empty-or-null contract so
    /// from/to snapshots compare consistently for filtering and sorting.
    /// </summary>
    public static DriverConfigChangeAudit RecordChange(
        Guid layoutId,
        Guid layoutHardwareConnectionId,
        int? slotNumber,
        string? fromDriverType,
        string? toDriverType,
        string? fromConnectionString,
        string? toConnectionString,
        string? fromDriverConfig,
        string? toDriverConfig,
        string source,
        HardwareLearnState learnState = HardwareLearnState.Idle,
        string? note = null,
        Guid? organizationId = null,
        DateTime? occurredAt = null,
        string? changedBy = null)
    {
        // LayoutId is not checked, so Guid.Empty can reach storage; only the connection id is
        // required.
        if (layoutHardwareConnectionId == Guid.Empty)
            throw new ArgumentException("LayoutHardwareConnectionId is required", nameof(layoutHardwareConnectionId));
        if (string.IsNullOrWhiteSpace(source))
            throw new ArgumentException("Source is required", nameof(source));
        // Length is measured after trimming, matching the trimmed value stored below.
        if (source.Trim().Length > MaxSourceLength)
            throw new ArgumentException($"Source exceeds {MaxSourceLength} characters", nameof(source));
        // A whitespace-only note passes here and is stored as null.
        if (note is not null && note.Trim().Length > MaxNoteLength)
            throw new ArgumentException($"Note exceeds {MaxNoteLength} characters", nameof(note));
        // Null skips the range check because null patterns never match; 1 and 20 are both
        // accepted, 0 and 21 are not.
        if (slotNumber is < 1 or > 20)
            throw new ArgumentOutOfRangeException(nameof(slotNumber), slotNumber, "SlotNumber must be between 1 and 20 (HS-1 20-slot pool).");

        // One timestamp feeds both fields, so when no occurredAt is given, OccurredAt and
        // CreatedAt are equal.
        var now = DateTime.UtcNow;
        // Driver type and connection text are trimmed to non-empty-or-null; config blobs only have
        // blank turned into null, so their inner whitespace is kept.
        return new DriverConfigChangeAudit
        {
            LayoutId = layoutId,
            LayoutHardwareConnectionId = layoutHardwareConnectionId,
            SlotNumber = slotNumber,
            FromDriverType = Normalize(fromDriverType),
            ToDriverType = Normalize(toDriverType),
            FromConnectionString = Normalize(fromConnectionString),
            ToConnectionString = Normalize(toConnectionString),
            FromDriverConfig = NormalizeConfig(fromDriverConfig),
            ToDriverConfig = NormalizeConfig(toDriverConfig),
            Source = source.Trim(),
            LearnState = learnState,
            Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim(),
            OrganizationId = organizationId,
            OccurredAt = occurredAt ?? now,
            CreatedAt = now,
            CreatedBy = changedBy,
        };
    }

    /// <summary>
    /// Record an HS-1 learn-mode outcome reported and written back by a
    /// <c>LearnableDriver</c> (§4.5). The driver is unchanged by a learn run —
    /// only the stored curves are rewritten — so the from/to driver type and
    /// connection string carry the same value; <paramref name="fromDriverConfig"/>
    /// is the last-known-good curves and <paramref name="toDriverConfig"/> the
    /// re-learned ones (equal for a Failed outcome — the curves are unchanged).
    /// </summary>
    /// <exception cref="ArgumentException">
    /// Thrown when <paramref name="outcome"/> is not a terminal learn state
    /// (<see cref="HardwareLearnState.Learned"/> or <see cref="HardwareLearnState.Failed"/>).
    /// In-flight or Idle states cannot be recorded as audit events — persisting
    /// them would leak runtime state past the lifecycle. Callers (e.g.
    /// HardwareEndpointsService) gate on this validation and translate to a
    /// 400 response.
    /// </exception>
    public static DriverConfigChangeAudit RecordLearn(
        Guid layoutId,
        Guid layoutHardwareConnectionId,
        int? slotNumber,
        string? fromDriverType,
        string? toDriverType,
        string? fromConnectionString,
        string? toConnectionString,
        string? fromDriverConfig,
        string? toDriverConfig,
        HardwareLearnState outcome,
        string? note = null,
        Guid? organizationId = null,
        DateTime? occurredAt = null,
        string? changedBy = null)
    {
        // Only the two terminal states get through; Idle and any in-flight state throw before
        // anything is built.
        if (outcome is not (HardwareLearnState.Learned or HardwareLearnState.Failed))
            throw new ArgumentException(
                "A learn audit must record a terminal outcome (Learned or Failed).", nameof(outcome));
        // Source is fixed to "learn" here, so learn rows can be told apart from those written by
        // RecordChange by that value.
        return RecordChange(
            layoutId, layoutHardwareConnectionId, slotNumber,
            fromDriverType, toDriverType, fromConnectionString, toConnectionString,
            fromDriverConfig, toDriverConfig,
            source: "learn", learnState: outcome, note: note,
            organizationId: organizationId, occurredAt: occurredAt, changedBy: changedBy);
    }

    /// <summary>
    /// Shared by driver-type and connection-string fields so equal values compare equal after
    /// trimming.
    /// </summary>
    private static string? Normalize(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    // Config is an opaque serialized blob — trim nothing, normalize empty to null.
    private static string? NormalizeConfig(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value;
}
