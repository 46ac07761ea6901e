/*
 * Ties an organization member to a maintenance record with a role and a small status machine.
 * Create starts every assignment as Assigned. Accept needs Assigned, Complete is refused only
 * after Decline, and Decline is refused only after Complete, so a task can go straight from
 * Assigned to Completed or Declined without Accept.
 */
using NorraTia.Domain.Enums.Maintenance;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Maintenance;

/// <summary>
/// Assignment of a volunteer (organization membership) to a maintenance or restoration task.
/// </summary>
public class VolunteerMaintenanceAssignment : BaseEntity, ITenantEntity
{
    // ITenantEntity
    public Guid OrganizationId { get; set; }

    public Guid MaintenanceRecordId { get; private set; }
    public virtual MaintenanceRecord MaintenanceRecord { get; private set; } = null!;

    public Guid MembershipId { get; private set; }
    public virtual OrganizationMembership Membership { get; private set; } = null!;

    public string Role { get; private set; } = string.Empty;
    public DateTime AssignedDate { get; private set; }
    /// <summary>
    /// Null until Complete or UpdateDetails supplies a value.
    /// </summary>
    public decimal? HoursWorked { get; private set; }
    public string? Notes { get; private set; }
    public VolunteerAssignmentStatus Status { get; private set; }

    // EF Core
    private VolunteerMaintenanceAssignment() { }

    public static VolunteerMaintenanceAssignment Create(
        Guid organizationId,
        Guid maintenanceRecordId,
        Guid membershipId,
        string role,
        DateTime assignedDate,
        string? notes = null)
    {
        if (string.IsNullOrWhiteSpace(role))
            throw new ArgumentException("Role is required", nameof(role));

        return new VolunteerMaintenanceAssignment
        {
            OrganizationId = organizationId,
            MaintenanceRecordId = maintenanceRecordId,
            MembershipId = membershipId,
            Role = role,
            AssignedDate = assignedDate,
            Status = VolunteerAssignmentStatus.Assigned,
            Notes = notes,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void Accept()
    {
        if (Status != VolunteerAssignmentStatus.Assigned)
            throw new InvalidOperationException("Can only accept an assigned task");
        Status = VolunteerAssignmentStatus.Accepted;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Repeating Complete is allowed and overwrites HoursWorked, even with null; a null note keeps
    /// the existing Notes.
    /// </summary>
    public void Complete(decimal? hoursWorked, string? notes = null)
    {
        if (Status == VolunteerAssignmentStatus.Declined)
            throw new InvalidOperationException("Cannot complete a declined assignment");
        Status = VolunteerAssignmentStatus.Completed;
        HoursWorked = hoursWorked;
        if (notes != null)
            Notes = notes;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// A declined task can be declined again; the reason, when given, replaces any earlier Notes
    /// rather than appending to them.
    /// </summary>
    public void Decline(string? reason = null)
    {
        if (Status == VolunteerAssignmentStatus.Completed)
            throw new InvalidOperationException("Cannot decline a completed assignment");
        Status = VolunteerAssignmentStatus.Declined;
        if (reason != null)
            Notes = reason;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Notes is always overwritten, so null clears it, whereas HoursWorked is replaced only when a
    /// value is given. Status is left untouched, and a blank role is accepted as long as it is not
    /// null.
    /// </summary>
    public void UpdateDetails(string role, string? notes, decimal? hoursWorked = null)
    {
        Role = role ?? throw new ArgumentException("Role is required", nameof(role));
        Notes = notes;
        // A null hoursWorked keeps the stored hours.
        if (hoursWorked.HasValue)
            HoursWorked = hoursWorked;
        UpdatedAt = DateTime.UtcNow;
    }
}
