/*
 * Records one volunteer shift for an organization membership, deriving hours from start and end
 * times within a single day, and tracks a Pending, Approved or Rejected status. Create and Update
 * both reject an end time at or before the start time and round hours to two places. Approve and
 * Reject set the status without checking its current value. Update sends the entry back to Pending
 * whenever a time changes.
 */
using System.Text.Json.Serialization;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class VolunteerHours : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid MembershipId { get; private set; }
    public DateOnly ShiftDate { get; private set; }
    public TimeOnly StartTime { get; private set; }
    public TimeOnly EndTime { get; private set; }

    // Duration in hours (e.g., 4.5 hours)
    public decimal HoursWorked { get; private set; }

    // Type of work: "Scanning", "Data Entry", "Instruction", "Event Support"
    public string? ActivityType { get; private set; }
    public string? Location { get; private set; }

    // Supervisor who approved
    public Guid? SupervisorId { get; private set; }
    public Guid? ApprovedBy { get; private set; }
    public DateTime? ApprovedAt { get; private set; }

    public string ApprovalStatus { get; private set; } = "Pending"; // "Pending", "Approved", "Rejected"

    public string? Notes { get; private set; }
    public virtual Organization Organization { get; private set; } = null!;
    public virtual OrganizationMembership Membership { get; private set; } = null!;
    public virtual OrganizationMembership? Supervisor { get; private set; }

    [JsonConstructor]
    private VolunteerHours() { } // For EF

    public static VolunteerHours Create(
        Guid organizationId,
        Guid membershipId,
        DateOnly shiftDate,
        TimeOnly startTime,
        TimeOnly endTime,
        string? activityType = null,
        string? location = null,
        Guid? supervisorId = null,
        string? notes = null)
    {
        // TimeOnly carries no date, so a shift crossing midnight, such as 22:00 to 02:00, is
        // rejected, as is a zero-length shift.
        if (endTime <= startTime)
            throw new ArgumentException("End time must be after start time");

        var duration = endTime.ToTimeSpan() - startTime.ToTimeSpan();
        // 09:00 to 13:30 gives 4.5 hours, while 09:00 to 09:20 gives 0.3333…, which is stored as
        // 0.33 after rounding.
        var hoursWorked = (decimal)duration.TotalHours;

        return new VolunteerHours
        {
            OrganizationId = organizationId,
            MembershipId = membershipId,
            ShiftDate = shiftDate,
            StartTime = startTime,
            EndTime = endTime,
            HoursWorked = Math.Round(hoursWorked, 2),
            ActivityType = activityType,
            Location = location,
            SupervisorId = supervisorId,
            Notes = notes,
            ApprovalStatus = "Pending",
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// An entry in any status can be approved, including Rejected. The approver is recorded
    /// separately from SupervisorId.
    /// </summary>
    public void Approve(Guid approvedByUserId)
    {
        ApprovalStatus = "Approved";
        ApprovedBy = approvedByUserId;
        ApprovedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Reject(string? reason = null)
    {
        ApprovalStatus = "Rejected";
        // A null or empty reason leaves Notes unchanged. Otherwise the reason is appended after a
        // blank line, for example "Late\n\nRejected: duplicate".
        if (!string.IsNullOrEmpty(reason))
        {
            Notes = string.IsNullOrEmpty(Notes)
                ? $"Rejected: {reason}"
                : $"{Notes}\n\nRejected: {reason}";
        }
        UpdatedAt = DateTime.UtcNow;
    }

    public void Update(
        TimeOnly? startTime = null,
        TimeOnly? endTime = null,
        string? activityType = null,
        string? location = null,
        string? notes = null)
    {
        // The new times are assigned before the check, so if the check throws, the instance
        // already holds them.
        if (startTime.HasValue) StartTime = startTime.Value;
        if (endTime.HasValue) EndTime = endTime.Value;

        if (EndTime <= StartTime)
            throw new ArgumentException("End time must be after start time");

        // Recalculate hours if times changed
        var duration = EndTime.ToTimeSpan() - StartTime.ToTimeSpan();
        HoursWorked = Math.Round((decimal)duration.TotalHours, 2);

        // Null keeps the current value, so Update cannot clear these fields.
        if (activityType is not null) ActivityType = activityType;
        if (location is not null) Location = location;
        if (notes is not null) Notes = notes;

        // If updated, reset approval status
        if (startTime.HasValue || endTime.HasValue)
        {
            ApprovalStatus = "Pending";
            ApprovedBy = null;
            ApprovedAt = null;
        }

        UpdatedAt = DateTime.UtcNow;
    }
}
