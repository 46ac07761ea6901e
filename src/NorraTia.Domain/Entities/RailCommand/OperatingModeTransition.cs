/*
 * Builds an immutable record of one operating-mode change for a train, storing the from and to
 * modes and the origin as strings rather than enum values. Record is the only way to create one.
 * It checks the train id, origin and reason lengths, trims the text, and fills in both timestamps.
 */
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// One row per change of the train's effective operating mode. Origin carries the
/// EThrottleAuthority member name.
/// </summary>
public class OperatingModeTransition : BaseEntity, IModelerOverrideEntity
{
    public Guid? OrganizationId { get; private set; }
    public Guid TrainId { get; private set; }
    public Guid? MeshSessionId { get; private set; }
    public Guid? OpsSessionId { get; private set; }

    /// <summary>EOperatingMode member name; null when no previous mode was given.</summary>
    public string? FromMode { get; private set; }

    /// <summary>EOperatingMode member name.</summary>
    public string ToMode { get; private set; } = EOperatingMode.Normal.ToString();

    /// <summary>EThrottleAuthority member name.</summary>
    public string Origin { get; private set; } = string.Empty;

    public string? Reason { get; private set; }
    public DateTime OccurredAt { get; private set; }

    private OperatingModeTransition() { }

    public static OperatingModeTransition Record(
        Guid trainId,
        EOperatingMode? fromMode,
        EOperatingMode toMode,
        string origin,
        string? reason = null,
        Guid? meshSessionId = null,
        Guid? opsSessionId = null,
        Guid? organizationId = null,
        DateTime? occurredAt = null,
        string? createdBy = null)
    {
        // An empty train id is rejected, while every other id stays optional.
        if (trainId == Guid.Empty)
            throw new ArgumentException("TrainId is required", nameof(trainId));

        if (string.IsNullOrWhiteSpace(origin))
            throw new ArgumentException("Origin (EThrottleAuthority member name) is required", nameof(origin));

        // Length is measured after trimming, which matches what is stored. For example, "  Local
        // " counts as 5 characters, so surrounding spaces never push an origin over 32.
        if (origin.Trim().Length > 32)
            throw new ArgumentException("Origin exceeds 32 characters", nameof(origin));

        // Also measured after trimming. A null or whitespace-only reason passes here and is stored
        // as null below.
        if (reason is not null && reason.Trim().Length > 500)
            throw new ArgumentException("Reason exceeds 500 characters", nameof(reason));

        // Read once, so CreatedAt and the default OccurredAt share the same instant when no
        // occurredAt is supplied.
        var now = DateTime.UtcNow;

        // FromMode stays null when no previous mode is given. OccurredAt takes a supplied time,
        // such as a past one, while CreatedAt is always the current time.
        return new OperatingModeTransition
        {
            TrainId = trainId,
            MeshSessionId = meshSessionId,
            OpsSessionId = opsSessionId,
            FromMode = fromMode?.ToString(),
            ToMode = toMode.ToString(),
            Origin = origin.Trim(),
            Reason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim(),
            OrganizationId = organizationId,
            OccurredAt = occurredAt ?? now,
            CreatedAt = now,
            CreatedBy = createdBy
        };
    }
}
