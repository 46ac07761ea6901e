using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// Operator-selectable bench-
/// override presets (maxSpeedStep, maxSpeedPercent, clamp profile). The
/// seven named presets from the original schema (Lab/Ops, Analog, HS-1
/// Standard, HS-1 Conservative, HS-13 Digital, DCC-H/DCCOps, NCE Advanced)
/// are seeded into this table; users pick one from a dropdown.
///
/// <para><b>Two-tier enforcement (clarification 2026-05-09)</b>:</para>
/// <para>• <see cref="MaxSpeedStep"/>/<see cref="MaxSpeedPercent"/> are TRUE clamps —
/// values bounded above by <c>ReceiverAcceptanceEvaluator</c>, so the override
/// is enforced in hardware via CV2/CV5 write.</para>
/// <para>• <see cref="RelaxesClamps"/> = TRUE is a SOFTWARE-ONLY limitation, used for
/// presets like NCE Advanced — this is server-enforced via
/// <c>POST /api/rc/decoders/{id}/cv/batch</c> rejecting CVs that fall outside the
/// active preset's bounded range.</para>
/// </summary>
public class DiagnosticPreset : BaseEntity, IModelerOverrideEntity
{
    /// <summary>Stable key (e.g., "analog", "hs1-standard"). Unique.</summary>
    public string PresetKey { get; private set; } = string.Empty;

    public string? Description { get; private set; }

    /// <summary>Speed step cap. 0..126 (DCC 128-step range).</summary>
    public int MaxSpeedStep { get; private set; }

    /// <summary>Speed % cap. 0..100.</summary>
    public int MaxSpeedPercent { get; private set; }

    /// <summary>TRUE for presets like NCE Advanced that intentionally relax
    /// one or more clamps. Server-enforced; client UI may also enforce.</summary>
    public bool RelaxesClamps { get; private set; }

    /// <summary>Reserved for future presets that disable safety envelopes
    /// outright (e.g., HS-13 pure-DCC). Always <c>false</c> in the seeded
    /// presets today. Server-enforced when true.</summary>
    public bool BypassesSafetyKernel { get; private set; }

    /// <summary>Optional JSON blob describing additional clamp overrides
    /// (e.g., per-channel direction restrictions, acceleration ceilings).
    /// Null == no extra overrides.</summary>
    public string? ClampProfileJson { get; private set; }

    public bool IsActive { get; private set; } = true;

    public Guid? OrganizationId { get; private set; }

    private DiagnosticPreset() { }

    public static DiagnosticPreset Create(
        string presetKey,
        string? description,
        int maxSpeedStep,
        int maxSpeedPercent,
        bool relaxesClamps,
        string? clampProfileJson = null,
        bool isActive = true,
        Guid? organizationId = null,
        string? createdBy = null)
    {
        if (string.IsNullOrWhiteSpace(presetKey))
            throw new ArgumentException("PresetKey is required", nameof(presetKey));
        // The 50-character limit is checked on the trimmed key, which is also what gets stored, so
        // surrounding whitespace does not count.
        if (presetKey.Trim().Length > 50)
            throw new ArgumentException("PresetKey exceeds 50 characters", nameof(presetKey));
        // Both caps are checked inclusively; for example 126 steps and 100 percent are the largest
        // values accepted.
        if (maxSpeedStep is < 0 or > 126)
            throw new ArgumentOutOfRangeException(nameof(maxSpeedStep), "MaxSpeedStep must be 0..126 (DCC 128-step range).");
        if (maxSpeedPercent is < 0 or > 100)
            throw new ArgumentOutOfRangeException(nameof(maxSpeedPercent), "MaxSpeedPercent must be 0..100.");
        // Whitespace-only descriptions pass this check and are then stored as null.
        if (description != null && description.Trim().Length > 500)
            throw new ArgumentException("Description exceeds 500 characters", nameof(description));

        // ClampProfileJson is not trimmed, only blank input is turned into null; IsActive and
        // OrganizationId are taken as given.
        return new DiagnosticPreset
        {
            PresetKey = presetKey.Trim(),
            Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim(),
            MaxSpeedStep = maxSpeedStep,
            MaxSpeedPercent = maxSpeedPercent,
            RelaxesClamps = relaxesClamps,
            // Always false at create — no Create call may construct a preset
            // with bypass = true.
            BypassesSafetyKernel = false,
            ClampProfileJson = string.IsNullOrWhiteSpace(clampProfileJson) ? null : clampProfileJson,
            IsActive = isActive,
            OrganizationId = organizationId,
            CreatedAt = DateTime.UtcNow,
            CreatedBy = createdBy,
        };
    }
}
