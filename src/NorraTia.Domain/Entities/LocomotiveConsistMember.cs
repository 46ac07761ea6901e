using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents a locomotive member within a DCC consist.
/// Each member has a position, orientation, and optional individual settings.
/// </summary>
public class LocomotiveConsistMember : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }

    public Guid ConsistId { get; private set; }
    public virtual LocomotiveConsist? Consist { get; private set; }

    public Guid RollingStockId { get; private set; }
    public virtual RollingStock? RollingStock { get; private set; }

    /// <summary>Position in the train (1 = lead locomotive).</summary>
    public int Position { get; private set; }

    /// <summary>Whether this unit faces forward or reverse relative to the train.</summary>
    public string Orientation { get; private set; } = "Forward"; // "Forward" or "Reverse"

    /// <summary>Operational role within the consist: Lead, Trailing, MidTrain, RearDPU, Helper.</summary>
    public string Role { get; private set; } = "Trailing";

    /// <summary>
    /// Individual speed trim in percentage points (-100% to +100%).
    /// This adjusts the base consist speed for matching locomotive performance.
    /// </summary>
    public int? SpeedTrimPercent { get; private set; }

    /// <summary>Whether this unit's sound (horn/bell/MU) is muted.</summary>
    public bool IsMuted { get; private set; }

    private LocomotiveConsistMember() { } // EF Core

    public static LocomotiveConsistMember Create(
        Guid organizationId,
        Guid consistId,
        Guid rollingStockId,
        int position,
        string orientation = "Forward",
        string role = "Trailing",
        int? speedTrimPercent = null,
        bool isMuted = false)
    {
        // Only ID and range rules are checked here; duplicate positions or stock within a consist
        // are not checked.
        if (organizationId == Guid.Empty)
            throw new ArgumentException("Organization ID cannot be empty", nameof(organizationId));

        if (consistId == Guid.Empty)
            throw new ArgumentException("Consist ID cannot be empty", nameof(consistId));

        if (rollingStockId == Guid.Empty)
            throw new ArgumentException("Rolling stock ID cannot be empty", nameof(rollingStockId));

        if (position < 1)
            throw new ArgumentOutOfRangeException(nameof(position), "Position must be 1 or greater");

        if (orientation != "Forward" && orientation != "Reverse")
            throw new ArgumentException("Orientation must be Forward or Reverse", nameof(orientation));

        if (role != "Lead" && role != "Trailing" && role != "MidTrain" && role != "RearDPU" && role != "Helper")
            throw new ArgumentException("Role must be Lead, Trailing, MidTrain, RearDPU, or Helper", nameof(role));

        if (speedTrimPercent.HasValue && (speedTrimPercent < -100 || speedTrimPercent > 100))
            throw new ArgumentOutOfRangeException(nameof(speedTrimPercent), "Speed trim must be between -100 and +100");

        // Position 1 always forces Role to "Lead", overriding the passed role.
        return new LocomotiveConsistMember
        {
            OrganizationId = organizationId,
            ConsistId = consistId,
            RollingStockId = rollingStockId,
            Position = position,
            Orientation = orientation,
            Role = position == 1 ? "Lead" : role,
            SpeedTrimPercent = speedTrimPercent,
            IsMuted = isMuted,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Role is not re-derived here, so moving a member into or out of position 1 leaves its Role
    /// unchanged.
    /// </summary>
    public void UpdatePosition(int position)
    {
        if (position < 1)
            throw new ArgumentOutOfRangeException(nameof(position), "Position must be 1 or greater");

        Position = position;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateOrientation(string orientation)
    {
        if (orientation != "Forward" && orientation != "Reverse")
            throw new ArgumentException("Orientation must be Forward or Reverse", nameof(orientation));

        Orientation = orientation;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateSpeedTrim(int? percent)
    {
        if (percent.HasValue && (percent < -100 || percent > 100))
            throw new ArgumentOutOfRangeException(nameof(percent), "Speed trim must be between -100 and +100");

        SpeedTrimPercent = percent;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetMuted(bool muted)
    {
        IsMuted = muted;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Returns true when this member is the lead locomotive of the consist.
    /// </summary>
    public bool IsLeadLocomotive => Position == 1;

    /// <summary>
    /// Returns true when this member faces forward relative to the train direction.
    /// </summary>
    public bool IsFacingForward => Orientation == "Forward";

    /// <summary>
    /// Any listed role is accepted whatever the position, so a non-lead member can be given "Lead".
    /// </summary>
    public void UpdateRole(string role)
    {
        if (role != "Lead" && role != "Trailing" && role != "MidTrain" && role != "RearDPU" && role != "Helper")
            throw new ArgumentException("Role must be Lead, Trailing, MidTrain, RearDPU, or Helper", nameof(role));

        Role = role;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Returns whether this member runs DCC forward for the given train direction.
    /// A Forward-facing unit runs forward with the train; a Reverse-facing unit runs opposite.
    /// </summary>
    public bool IsRunningDccForward(bool trainMovingForward)
    {
        // True when facing matches direction: a Reverse unit runs DCC forward when the train backs
        // up.
        return (trainMovingForward && IsFacingForward) || (!trainMovingForward && !IsFacingForward);
    }

    /// <summary>
    /// Throws on a second call rather than being idempotent.
    /// </summary>
    public void Remove()
    {
        if (DeletedAt.HasValue)
            throw new InvalidOperationException("Member is already removed from consist");

        DeletedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
}
