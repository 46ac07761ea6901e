using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Append-only row tier — one immutable drift event on one of the six
/// personality dimensions of a single <c>NpcPersona</c>.
///
/// <para>This entity carries only the per-row deltaPoints magnitude and the
/// resulting ValueAfter mirror (so historical reads do not need to
/// replay the whole drift chain to recompute a current value).</para>
///
/// <para>Invariants:</para>
/// <list type="bullet">
///   <item>Append-only — no row is ever updated; corrections file a new row.</item>
///   <item>OrganizationId is non-empty for every row.</item>
///   <item>DeltaPoints is non-zero per row (zero-deltas are not recorded).</item>
///   <item>ValueBefore is in [0, 100]; ValueAfter is in [0, 100] (validated at
///         Record time).</item>
///   <item>DriftContextJson, when present, is a JSON object.</item>
/// </list>
/// </summary>
public class NpcPersonalityDrift : BaseEntity, ITenantEntity
{
    /// <summary>
    /// Tenant scope. Never bypassed by the application layer.
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// FK to <c>NpcPersonas.NpcPersonaId</c>. References the NPC whose personality drifted.
    /// </summary>
    public Guid NpcPersonaId { get; private set; }

    /// <summary>
    /// UTC timestamp the drift was applied.
    /// </summary>
    public DateTime DriftedAt { get; private set; }

    /// <summary>
    /// Which of the six personality dimensions is being moved.
    /// </summary>
    public PersonalityDimension Dimension { get; private set; }

    /// <summary>
    /// Signed delta applied to <see cref="Dimension"/>. In [-10, 10];
    /// the quarterly cap is ±5 (±10 reserved for restated events).
    /// </summary>
    public int DeltaPoints { get; private set; }

    /// <summary>
    /// Dimension value before this drift, in [0, 100].
    /// </summary>
    public int ValueBefore { get; private set; }

    /// <summary>
    /// Dimension value after this drift, validated to [0, 100] at Record time.
    /// </summary>
    public int ValueAfter { get; private set; }

    /// <summary>
    /// Why this drift was applied.
    /// </summary>
    public DriftReason DriftReason { get; private set; }

    /// <summary>
    /// Optional JSON context blob describing the drift. Null OK.
    /// </summary>
    public string? DriftContextJson { get; private set; }

    /// <summary>
    /// Private so instances are built only by Record, which enforces the invariants, or by the
    /// persistence layer.
    /// </summary>
    private NpcPersonalityDrift()
    {
        // EF Core constructor — properties set by EF.
    }

    /// <summary>
    /// Record a single personality drift event for an NPC.
    ///
    /// <para>Invariants:</para>
    /// <list type="bullet">
    ///   <item>OrganizationId non-empty</item>
    ///   <item>NpcPersonaId non-empty</item>
    ///   <item>DeltaPoints in [-10, 10] and non-zero</item>
    ///   <item>ValueBefore in [0, 100]</item>
    ///   <item>ValueAfter (ValueBefore + DeltaPoints) in [0, 100] (caller MUST clamp before passing)</item>
    ///   <item>DriftedAt no more than 5 minutes in the future when supplied; otherwise null → UtcNow</item>
    ///   <item>DriftContextJson, when supplied, is a well-formed JSON object</item>
    /// </list>
    /// </summary>
    public static NpcPersonalityDrift Record(
        Guid organizationId,
        Guid npcPersonaId,
        PersonalityDimension dimension,
        int valueBefore,
        int deltaPoints,
        DriftReason driftReason,
        DateTime? driftedAt = null,
        string? driftContextJson = null,
        string? createdBy = null)
    {
        // An empty tenant id would make the row invisible to tenant-scoped queries, so it is
        // rejected up front.
        if (organizationId == Guid.Empty)
            throw new ArgumentException("OrganizationId is required", nameof(organizationId));
        if (npcPersonaId == Guid.Empty)
            throw new ArgumentException("NpcPersonaId is required", nameof(npcPersonaId));
        // Zero is rejected before the range check, so the valid set is -10 to -1 and 1 to 10.
        if (deltaPoints == 0)
            throw new ArgumentException("DeltaPoints must be non-zero (zero-deltas are not recorded)", nameof(deltaPoints));
        if (deltaPoints < -10 || deltaPoints > 10)
            throw new ArgumentException("DeltaPoints must be in [-10, 10] (X4 §7.4 quarterly cap is ±5; ±10 allows for restated events)", nameof(deltaPoints));
        if (valueBefore < 0 || valueBefore > 100)
            throw new ArgumentException("ValueBefore must be in [0, 100]", nameof(valueBefore));

        // ValueAfter is derived, never passed in; for example 97 plus 5 gives 102 and throws, so
        // the caller must clamp the delta to 3 first.
        var valueAfter = valueBefore + deltaPoints;
        if (valueAfter < 0 || valueAfter > 100)
            throw new ArgumentException(
                $"ValueAfter ({valueAfter}) would fall outside [0, 100]; clamp before recording",
                nameof(deltaPoints));

        // A supplied time is used as given; its Kind is not checked, so a local time is stored as
        // if it were UTC.
        var driftedAtUtc = driftedAt ?? DateTime.UtcNow;
        // Five minutes of slack tolerates clock skew between hosts; past timestamps have no lower
        // limit.
        if (driftedAtUtc > DateTime.UtcNow.AddMinutes(5))
            throw new ArgumentException("DriftedAt cannot be more than 5 minutes in the future", nameof(driftedAt));

        // Context is checked last, so bad JSON is reported only after the numeric checks pass.
        var normalisedContext = NormaliseContextJson(driftContextJson);

        return new NpcPersonalityDrift
        {
            OrganizationId = organizationId,
            NpcPersonaId = npcPersonaId,
            DriftedAt = driftedAtUtc,
            Dimension = dimension,
            DeltaPoints = deltaPoints,
            ValueBefore = valueBefore,
            ValueAfter = valueAfter,
            DriftReason = driftReason,
            DriftContextJson = normalisedContext,
            CreatedAt = DateTime.UtcNow,
            CreatedBy = createdBy
        };
    }

    /// <summary>
    /// Returns the trimmed text, not a re-serialised form, so key order and spacing are kept as the
    /// caller wrote them.
    /// </summary>
    private static string? NormaliseContextJson(string? json)
    {
        // Whitespace-only context is stored as null rather than as an empty string.
        if (string.IsNullOrWhiteSpace(json))
            return null;

        var trimmed = json.Trim();

        // Probe that the payload is well-formed JSON before persisting.
        try
        {
            // Parsing only checks shape; the document is disposed immediately and nothing from it
            // is kept.
            using var probe = System.Text.Json.JsonDocument.Parse(trimmed);
            // This ArgumentException is not a JsonException, so it passes through the catch below
            // unchanged.
            if (probe.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object)
                throw new ArgumentException(
                    "DriftContextJson must be a JSON object",
                    nameof(json));
        }
        catch (System.Text.Json.JsonException ex)
        {
            // The parse error is kept as the inner exception so the position of the fault is still
            // available.
            throw new ArgumentException(
                "DriftContextJson must be valid JSON: " + ex.Message,
                nameof(json),
                ex);
        }

        return trimmed;
    }
}
