/*
 * Tracks one crew member's hold on a train under a DCC address, from creation to a single closing
 * transition. Create checks its inputs and starts the record Active. Release, Cancel and Expire
 * each move an Active record to a final status, stamp ReleasedAtUtc and store a reason.
 * UpdateRouting changes the address and connection only while the record is Active.
 * DurationMinutes measures from AssignedAtUtc to ReleasedAtUtc, or to the current time while the
 * record is still open.
 */
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Tracks which crew member is assigned to which train + DCC address.
/// </summary>
public class CrewAssignment : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }

    // ── Owner ──
    public Guid CrewMemberId { get; private set; }
    public virtual CrewMember CrewMember { get; private set; } = null!;

    // ── Train/Loco ──
    public Guid TrainId { get; private set; }
    public int DccAddress { get; private set; }
    public Guid? ConnectionId { get; private set; }

    // ── Assignment ──
    public CrewRole Role { get; private set; }
    public Guid? AssignedByUserId { get; private set; }
    /// <summary>
    /// Start point for DurationMinutes: assigned at 10:00 and released at 10:45 gives 45 minutes,
    /// and an unreleased record keeps growing against the current time.
    /// </summary>
    public DateTime AssignedAtUtc { get; private set; }
    /// <summary>
    /// Set by Release, Cancel and Expire alike, so this alone does not tell which of them closed
    /// the assignment; Status does.
    /// </summary>
    public DateTime? ReleasedAtUtc { get; private set; }

    // ── CrewChange ──
    
    /// <summary>For swap/stop crew changes, links to the handoff point</summary>
    public Guid? CrewChangePointId { get; private set; }

    // ── State ──
    public CrewAssignmentStatus Status { get; private set; }
    public string? StatusReason { get; private set; }

    private CrewAssignment() { }

    public static CrewAssignment Create(
        Guid organizationId,
        Guid crewMemberId,
        Guid trainId,
        int dccAddress,
        Guid? connectionId = null,
        CrewRole role = CrewRole.Engineer,
        Guid? assignedByUserId = null,
        Guid? crewChangePointId = null)
    {
        if (crewMemberId == Guid.Empty) throw new ArgumentException("CrewMemberId is required", nameof(crewMemberId));
        if (trainId == Guid.Empty) throw new ArgumentException("TrainId is required", nameof(trainId));
        // Only 1 to 9999 inclusive is accepted, so 0 or 10000 throws before any record is built.
        if (dccAddress < 1 || dccAddress > 9999) throw new ArgumentOutOfRangeException(nameof(dccAddress), "DCC address must be 1-9999");

        return new CrewAssignment
        {
            OrganizationId = organizationId,
            CrewMemberId = crewMemberId,
            TrainId = trainId,
            DccAddress = dccAddress,
            ConnectionId = connectionId,
            Role = role,
            AssignedByUserId = assignedByUserId,
            CrewChangePointId = crewChangePointId,
            AssignedAtUtc = DateTime.UtcNow,
            Status = CrewAssignmentStatus.Active
        };
    }

    /// <summary>Release this assignment</summary>
    public void Release(string? reason = null)
    {
        // Any status other than Active throws, so a second Release of the same record fails
        // instead of moving the release timestamp.
        if (Status != CrewAssignmentStatus.Active)
            throw new InvalidOperationException($"Cannot release assignment in status {Status}");

        Status = CrewAssignmentStatus.Released;
        ReleasedAtUtc = DateTime.UtcNow;
        StatusReason = reason;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>Mark as expired (TTL-based cleanup)</summary>
    public void Expire(string? reason = null)
    {
        // Unlike Release and Cancel, this returns silently on a non-Active record, so a cleanup
        // pass may call it repeatedly; the earlier status, timestamp and reason stay untouched.
        if (Status != CrewAssignmentStatus.Active) return;
        Status = CrewAssignmentStatus.Expired;
        ReleasedAtUtc = DateTime.UtcNow;
        // A null reason becomes "Assignment expired", whereas Release and Cancel store a null
        // reason as given.
        StatusReason = reason ?? "Assignment expired";
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>Cancel (admin action)</summary>
    public void Cancel(string? reason = null)
    {
        if (Status != CrewAssignmentStatus.Active)
            throw new InvalidOperationException($"Cannot cancel assignment in status {Status}");

        Status = CrewAssignmentStatus.Cancelled;
        ReleasedAtUtc = DateTime.UtcNow;
        StatusReason = reason;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>Update routing details</summary>
    public void UpdateRouting(int dccAddress, Guid? connectionId)
    {
        // Routing changes are refused once the assignment is closed, and the same 1 to 9999 range
        // as in Create applies.
        if (Status != CrewAssignmentStatus.Active)
            throw new InvalidOperationException("Cannot update routing on non-active assignment");
        if (dccAddress < 1 || dccAddress > 9999) throw new ArgumentOutOfRangeException(nameof(dccAddress), "DCC address must be 1-9999");
        DccAddress = dccAddress;
        ConnectionId = connectionId;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>Is this assignment currently active?</summary>
    public bool IsActive => Status == CrewAssignmentStatus.Active;

    /// <summary>Duration in minutes</summary>
    public double DurationMinutes => ((ReleasedAtUtc ?? DateTime.UtcNow) - AssignedAtUtc).TotalMinutes;
}
